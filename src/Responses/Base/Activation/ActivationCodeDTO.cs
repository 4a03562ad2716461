/*
 * Request body that names an employee and an outlet by guid, with a flag saying whether to send an
 * SMS.
 */
using Newtonsoft.Json;

namespace Get.Front.LifePosPlugin.DTO;

public class ActivationCodeDTO
{
    [JsonProperty("employee")]
    public Emploee Employee { get; set; }

    [JsonProperty("send_sms")]
    public bool SendSms { get; set; }

    [JsonProperty("outlet")]
    public Outlet Outlet { get; set; }
}

public class Emploee
{
    [JsonProperty("guid")]
    public string Guid { get; set; }
}
