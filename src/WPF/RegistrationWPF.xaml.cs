/*
 * Dialog that edits the phone and password stored as JSON in AutorizationData.json under the
 * plugin's data storage directory. With needUpdateSettings it pre-fills both fields from that
 * file. Connect overwrites the file with the entered values and reports success or failure through
 * the view manager in Vm, while Cancel only closes the dialog.
 */
using System;
using System.IO;
using System.Windows;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.UI;

namespace Get.Front.LifePosPlugin.WPF;

public partial class RegistrationWPF : Window
{
    /// <summary>
    /// Resolved once, when the class is first used, so every window shares the same path.
    /// </summary>
    private static readonly string _dataPath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "AutorizationData.json");
    public (IViewManager, IReceiptPrinter) Vm { get; set; }

    public RegistrationWPF((IViewManager, IReceiptPrinter) obj, bool needUpdateSettings)
    {
        // Any failure, including a missing or unreadable file, is only logged; the constructor
        // does not rethrow, so the window is still created.
        try
        {
            if (needUpdateSettings)
            {
                InitializeComponent();

                Vm = obj;

                var autorizationData = new AutorizationDataDTO();

                using (StreamReader sr = new(_dataPath))
                {
                    autorizationData = JsonConvert.DeserializeObject<AutorizationDataDTO>(sr.ReadToEnd());
                }

                login.Text = autorizationData.Phone;
                password.Text = autorizationData.Password;
            }
            else
            {
                InitializeComponent();

                Vm = obj;
            }
        }
        catch (Exception ex)
        {
            PluginContext.Log.Error("InitializeComponent er", ex);
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void BtnConnect_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dto = new AutorizationDataDTO { Phone = login.Text, Password = password.Text };
            var serializedDto = JsonConvert.SerializeObject(dto);

            // Passing false overwrites the file, so only the latest phone and password are kept.
            using (StreamWriter sw = new(_dataPath, false))
            {
                sw.WriteLine(serializedDto);
            }

            Close();
            Vm.Item1.ShowOkPopup("LifePOS", "Данные успешно сохранены");
            PluginContext.Log.Info("Новые данные записаны в AutorizationData.json");
        }
        catch (Exception ex)
        {
            Close();
            Vm.Item1.ShowOkPopup("LifePOS", "Произошла ошибка при сохранении данных");
            PluginContext.Log.Error("CheckUser er", ex);
        }
    }
}
