/*
 * Holds the activation_code string read from a JSON response.
 */
using Newtonsoft.Json;

namespace Get.Front.LifePosPlugin.DTO;

public class ActivationCodeResponceDTO
{
    [JsonProperty("activation_code")]
    public string ActivationCode { get; set; }
}
