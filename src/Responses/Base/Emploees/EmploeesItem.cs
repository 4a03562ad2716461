/*
 * Employee record that adds a role guid, a phone and a username to ItemDTO's name and guid, all
 * mapped from snake_case JSON.
 */
using Newtonsoft.Json;

namespace Get.Front.LifePosPlugin.DTO;

public class EmploeesItem : ItemDTO
{
    [JsonProperty("role")]
    public Role Role { get; set; }

    [JsonProperty("phone")]
    public string Phone { get; set; }

    [JsonProperty("username")]
    public string UserName { get; set; }
}

public class Role
{
    [JsonProperty("guid")]
    public string Guid { get; set; }
}
