using System;
using System.Threading;

namespace BeOpen.Front.UI;

public static class UiDispatcher
{
    /// <summary>
    /// Выполняет действие в новом STA-потоке, как того требует окно WPF.
    /// </summary>
    public static void DispatcherCallback(Action callback)
    {
        var thread = new Thread(() => callback());
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }
}
