/*
 * Phone and password pair that RegistrationWPF reads from and writes to a JSON file.
 */
using Newtonsoft.Json;

namespace Get.Front.LifePosPlugin;

public class AutorizationDataDTO
{
    [JsonProperty("phone")]
    public string Phone { get; set; }

    [JsonProperty("password")]
    public string Password { get; set; }

    private readonly TokenDto _tokenDto = new TokenDto();
}
