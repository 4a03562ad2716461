using Newtonsoft.Json;

namespace Get.Front.LifePosPlugin
{
    /// <summary>
    /// Объект, описывающий ответ на запрос токена
    /// </summary>
    public class TokenDto
    {
        /// <summary>
        /// Json.NET uses this parameterless constructor, then sets Token from "token".
        /// </summary>
        public TokenDto() { }

        /// <summary>
        /// Токен доступа
        /// </summary>
        [JsonProperty("token")]
        public string Token { get; set; }
    }
}
