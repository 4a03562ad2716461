/*
 * Wraps a remote REST API for one organization, whose base address and organization id come from
 * application settings, and reports every outcome to the plugin log. A single shared instance
 * signs in once with a stored phone and password. It then sends every later request through one
 * HttpClient that carries the resulting Bearer token. List methods gather all pages through
 * GetItemsPage by following the server's page token until it is null. Add methods POST JSON; on a
 * duplicate or not-unique error, most of them unarchive the existing record and fetch it back.
 * Failures are logged and turned into null or false instead of being thrown.
 */
using Get.Front.LifePosPlugin.DTO;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Get.Front.LifePosPlugin.Api
{
    /// <summary>
    /// Singleton API wrapper: the constructor is private, so the only ways to get an instance are
    /// the Instance getter, which builds it, or the Instance setter, which replaces it.
    /// </summary>
    public class ApiClient
    {
        /// <summary>
        /// Shared client for all calls except sign-in; it holds the default headers and the Bearer
        /// token set in the constructor.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Cached instance; the Instance getter discards it and builds a new one whenever it lacks
        /// a non-empty Bearer token.
        /// </summary>
        private static ApiClient _instance;
        /// <summary>
        /// Phone number used as the sign-in login; read once per instance, so a changed value takes
        /// effect only when a new instance is built.
        /// </summary>
        private readonly string _login;
        private readonly string _password;

        /// <summary>
        /// Field initializers run before the constructor body, so this value is ready when the
        /// client's BaseAddress is built. Relative request paths resolve against this URI. Paths
        /// starting with '/' resolve from the host root; the others resolve after the last '/' of
        /// the base path.
        /// </summary>
        private readonly string _serverAddress = Properties.Settings.Default.ServerAdress;
        /// <summary>
        /// Inserted into every endpoint path, so all requests are scoped to this one organization.
        /// </summary>
        private readonly string _organizationId =  Properties.Settings.Default.OrganizationId;

        /// <summary>
        /// Order matters: the stored credentials must be set before GetToken runs, because GetToken
        /// reads them. The constructor blocks on GetToken().Result until sign-in finishes or fails.
        /// </summary>
        private ApiClient()
        {
            var handler = new HttpClientHandler();

            // Every request on this client times out after one minute; HttpClient then throws
            // TaskCanceledException, which the callers' general catch blocks log.
            _httpClient = new HttpClient(handler)
            {
                BaseAddress = new Uri(_serverAddress),
                Timeout = TimeSpan.FromMinutes(1)
            };            
            
            // Default headers are sent with every request from this client. They are not sent with
            // the sign-in request, which uses its own client.
            _httpClient.DefaultRequestHeaders.Add("Accept-Language", "ru-RU");
            _httpClient.DefaultRequestHeaders.Add("X-LP-Client-Type", "App");

            // The phone number serves as the login for the sign-in call.
            _login = LifePosPlugin.ReadAutorizationInfo().Phone;
            _password = LifePosPlugin.ReadAutorizationInfo().Password;

            // If sign-in fails, GetToken returns null or an empty string, so the header gets an
            // empty parameter; the Instance getter treats that as not signed in and retries on its
            // next access.
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", GetToken().Result);
        }

        public static ApiClient Instance
        {
            // Builds a new instance when none exists, when no Authorization header is set, or when
            // its parameter is null or empty. For example, the first access sees _instance as
            // null, so ?. yields null, IsNullOrEmpty is true, and a new instance is assigned and
            // returned. Each access after a failed sign-in therefore triggers another sign-in
            // attempt.
            get => string.IsNullOrEmpty(_instance?._httpClient.DefaultRequestHeaders.Authorization?.Parameter) ? _instance = new ApiClient() : _instance;

            // Lets callers swap the instance; assigning null forces a fresh sign-in on the next
            // get.
            set { _instance = value; }
        }

        /// <summary>
        /// Used only to render objects into log messages.
        /// </summary>
        private static string SerializeObject(object objToSerialize)
        {
            return JsonConvert.SerializeObject(objToSerialize);
        }

        // Операция получения токена авторизации
        private async Task<string> GetToken()
        {
            // Stays empty if an exception occurs and becomes null on a non-success response; the
            // log line below treats both as "not received".
            var token = string.Empty;

            try
            {
                // Sign-in body: a JSON object with the stored phone and password.
                var content = new StringContent(JsonConvert.SerializeObject(new AutorizationDataDTO
                {
                    Phone = _login,
                    Password = _password
                }),Encoding.UTF8, "application/json");

                // Separate client with only the base address and default settings, so it sends no
                // language, client-type or Bearer headers; it is disposed after the single
                // request.
                using (var client = new HttpClient{BaseAddress = new Uri(_serverAddress)})
                {
                    // Blocks until the sign-in response arrives.
                    var response = client.PostAsync("v5/auth/sign-in-by-phone", content).Result;

                    if (response != null && response.IsSuccessStatusCode)
                    {
                        var resultContent = await response.Content.ReadAsStringAsync();
                        // The token is read from the Token property of the JSON response body.
                        token = JsonConvert.DeserializeObject<TokenDto>(resultContent).Token;
                    }
                    else
                        token = null;                      
                }                   
            }
            catch (HttpRequestException httpRequestException)
            {
                PluginContext.Log.Error(httpRequestException.Message);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
            }

            PluginContext.Log.Info(!string.IsNullOrEmpty(token) ? "Token has been received!" : "Token has not been received!");
            return token;
        }


        // Операция получения ТО францизы       
        public List<OutletItem> GetOutlets()
        {
            // Requests pages until the server returns a null page token; the first request sends
            // an empty token. Example: page one returns token "t1", page two returns null, so two
            // requests are made and their items are concatenated. If any page fails, GetItemsPage
            // returns null and deserializing it throws. The catch then logs the error and the
            // whole method returns null, dropping the items already collected.
            try
            {
                var result = new OutletItems();
                var outlets = new List<OutletItem>();
                var pageToken = string.Empty;

                do
                {
                    // Blocks on the page request; the raw JSON becomes the typed page object.
                    result = JsonConvert.DeserializeObject<OutletItems>(GetItemsPage($"v5/orgs/{_organizationId}/outlets", pageToken, nameof(GetOutlets)).Result);
                    pageToken = result.PageToken;
                    // A page whose Items is null makes AddRange throw, which also ends in a null
                    // return.
                    outlets.AddRange(result.Items);
                } while (pageToken != null);

                // Each fetched item is written to the log in full.
                foreach (var outlet in outlets)
                    PluginContext.Log.Info($"Get outlet {SerializeObject(outlet)}!");

                return outlets;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
            }

            return null;
        }

        // Операция загрузки ТО францизы
        public async Task<OutletItem> AddOutlet(OutletItem outletItem)
        {
            // Posts the item as JSON and returns the server's copy of it, or null on any failure.
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(outletItem), Encoding.UTF8, "application/json");
                // Blocks on the POST; only reading the response body is awaited.
                var response = _httpClient.PostAsync($"v5/orgs/{_organizationId}/outlets", content).Result;

                // The body is read before the status check so it can be parsed on either outcome.
                var result = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    var postOutletRes = JsonConvert.DeserializeObject<OutletItem>(result);
                    PluginContext.Log.Info("Categories items was uploading!" + Environment.NewLine + SerializeObject(postOutletRes) + Environment.NewLine + result);
                    return postOutletRes;
                }
                else
                {
                    // On a non-success status only the reason phrase is logged, and the method
                    // falls through to return null.
                    PluginContext.Log.Info($"Failed to add outlet item, because {response.ReasonPhrase}!");
                }
            }
            catch (HttpRequestException httpRequestException)
            {
                PluginContext.Log.Error(httpRequestException.Message);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
            }

            return null;
        }

        // Операция получения пользователей
        public List<EmploeesItem> GetEmployees()
        {
            // Same paging loop as GetOutlets, over the employees endpoint; returns null if any
            // page fails.
            try
            {
                var result = new EmploeeItems();
                var emploes = new List<EmploeesItem>();
                var pageToken = string.Empty;

                do
                {
                    result = JsonConvert.DeserializeObject<EmploeeItems>(GetItemsPage($"v5/orgs/{_organizationId}/employees", pageToken, nameof(GetEmployees)).Result);
                    pageToken = result.PageToken;
                    emploes.AddRange(result.Items);
                } while (pageToken != null);

                foreach (var item in emploes)
                    PluginContext.Log.Info($"Get emploee {SerializeObject(item)}!");

                return emploes;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
            }

            return null;
        }

        // Операция загрузки Сотрудника
        public async Task<EmploeesItem> AddEmploee(IUser user)
        {

            try
            {
                // Fetched first so the new employee can be given the cashier role; if the lookup
                // fails, the role Guid stays null and the employee is still posted.
                var cashierRoleId = GetCashierRole().Result;
                // Built from the front user. Because its Guid is the user's id, adding the same
                // user again produces a server duplicate error.
                var employeeItem = new EmploeesItem()
                {
                    Guid = user.Id.ToString(),
                    Name = (user.Name.Length < 5) ? user.Name + "___" : user.Name,
                    UserName = (user.Code.Length <= 1) ? user.Code + "_" : user.Code,
                    Phone = user.CellPhone,
                    Role = new Role()
                    {
                        Guid = cashierRoleId
                    }
                };

                var content = new StringContent(JsonConvert.SerializeObject(employeeItem), Encoding.UTF8, "application/json");
                var response = _httpClient.PostAsync($"v5/orgs/{_organizationId}/employees",content).Result;

                var result = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    var emploeesItem = JsonConvert.DeserializeObject<EmploeesItem>(result);
                    PluginContext.Log.Info("User was added! + " + Environment.NewLine + SerializeObject(emploeesItem));
                    return emploeesItem;
                }else
                {
                    // The error body is parsed to read its code; if the body is empty, the parsed
                    // object is null, accessing Code throws, and the method returns null.
                    var httpResContent = JsonConvert.DeserializeObject<HttpResponseContentDto>(result);
                    // A "Duplicate" code means a record with this id already exists. The method
                    // unarchives it and reads it back by the same id instead of creating a new
                    // one.
                    if(httpResContent.Code == "Duplicate")
                    {
                        // If unarchiving or the follow-up GET fails, execution falls through to
                        // return null without a failure log line.
                        if(UnarchiveItem(user.Id.ToString(), "employees").Result)
                        {
                            var newEmploySerchResponse = _httpClient.GetAsync($"v5/orgs/{_organizationId}/employees/{user.Id.ToString()}").Result;
                            if (newEmploySerchResponse.IsSuccessStatusCode)
                            {
                                var resContent = newEmploySerchResponse.Content.ReadAsStringAsync().Result;
                                var emploeesItem = JsonConvert.DeserializeObject<EmploeesItem>(resContent);
                                return emploeesItem;
                            }
                        }
                    }
                    else
                    PluginContext.Log.Info($"Failed to add User {user.Name}, because {response.ReasonPhrase}!" + Environment.NewLine + result);
                }
               
            }
            catch (HttpRequestException httpRequestException)
            {
                PluginContext.Log.Error(httpRequestException.Message);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
            }

            return null;
        }

        // Операция получения рабочих мест
        public List<WorkplaceItem> GetWorkplaces()
        {
            // Same paging loop as GetOutlets, over the workplaces endpoint.
            try
            {
                var result = new WorkplaceItems();
                var workplaces = new List<WorkplaceItem>();
                var pageToken = string.Empty;

                do
                {
                    result = JsonConvert.DeserializeObject<WorkplaceItems>(GetItemsPage($"v5/orgs/{_organizationId}/workplaces", pageToken, nameof(GetWorkplaces)).Result);
                    pageToken = result.PageToken;
                    workplaces.AddRange(result.Items);
                } while (pageToken != null);

                foreach (var workplace in workplaces)
                    PluginContext.Log.Info($"Get workplace {SerializeObject(workplace)}!");

                return workplaces;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
            }

            return null;
        }

        // Операция загрузки рабочего места
        public async Task<WorkplaceItem> AddWorkplace(WorkplaceItem workplaceItem)
        {
            // Posts the workplace and returns the server's copy on success; on failure it logs the
            // body and returns null. It has no duplicate handling.
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(workplaceItem), Encoding.UTF8, "application/json");
                var response = _httpClient.PostAsync($"v5/orgs/{_organizationId}/workplaces", content).Result;

                var result = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    var givenWorkplaceItem = JsonConvert.DeserializeObject<WorkplaceItem>(result);
                    PluginContext.Log.Info("Workplace was added! + " + Environment.NewLine + SerializeObject(givenWorkplaceItem));
                    return givenWorkplaceItem;
                }else
                    PluginContext.Log.Info($"Failed to add workplace, because {response.ReasonPhrase}!" + Environment.NewLine + result);
            }
            catch (HttpRequestException httpRequestException)
            {
                PluginContext.Log.Error(httpRequestException.Message);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
            }

            return null;
        }

        // Операция привязки рабочего места
        public async Task<bool> SendActivationCodeForWorkplace(ActivationCodeDTO activationCodeItem, string workplaceGuid)
        {
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(activationCodeItem), Encoding.UTF8, "application/json");
                // The ":generate-activation-code" suffix on the workplace id selects a custom
                // action on that workplace, and the request body is the serialized activation-code
                // DTO.
                var response = _httpClient.PostAsync($"v5/orgs/{_organizationId}/workplaces/{workplaceGuid}:generate-activation-code", content).Result;

                var result = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    // The generated code is only written to the log; callers receive just true.
                    var activationCodeRes = JsonConvert.DeserializeObject<ActivationCodeResponceDTO>(result);
                    PluginContext.Log.Info($"Activation code {activationCodeRes.ActivationCode} was sended for workplace {workplaceGuid}!");
                    return true;
                }
                else
                    PluginContext.Log.Info($"Failed to send activation code, because {response.ReasonPhrase}!" + Environment.NewLine + result);

            }
            catch (HttpRequestException httpRequestException)
            {
                PluginContext.Log.Error(httpRequestException.Message);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
            }

            return false;
        }

        // Операция получения роли кассира
        private async Task<string> GetCashierRole()
        {
            try
            {
                // A single request with no page token, so only roles returned in that one response
                // are searched.
                var response = _httpClient.GetAsync($"v5/orgs/{_organizationId}/roles").Result;
                if (response!= null && response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadAsStringAsync();
                    var rolesItem = JsonConvert.DeserializeObject<UserRolesDTO>(result);
                    // Matches the role by name case-insensitively through ToLower, so "Кассир"
                    // also matches. If no role matches, First throws; a role with a null name
                    // throws as well, and both end in a null return.
                    var cashierId = rolesItem.Items.First(u => u.Name.ToLower() == "кассир").Guid; //кассир
                    PluginContext.Log.Info($"Get cashier role id {cashierId}!");
                    return cashierId;
                }
                else
                    PluginContext.Log.Error($"Failed to get cashier role id, because {response.ReasonPhrase}!");
            }
            catch (HttpRequestException httpRequestException)
            {
                PluginContext.Log.Error(httpRequestException.Message);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
            }

            return null;
        }

        // Операция добавление позиции в номенклатуру       
        public async Task<NomenclatureItem> AddNomenclatureItem(NomenclatureItem nomenclatureItem)
        {
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(nomenclatureItem), Encoding.UTF8, "application/json");
                // Unlike most calls, this path starts with '/', so it resolves from the host root
                // rather than under the base address path.
                var response = _httpClient.PostAsync($"/v5/orgs/{_organizationId}/goods", content).Result;

                var result = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    var nomenclatureRes = JsonConvert.DeserializeObject<NomenclatureItem>(result);
                    PluginContext.Log.Info("Nomenclature item was added!");
                    return nomenclatureRes;
                }
                else
                {
                    var httpResContent = JsonConvert.DeserializeObject<HttpResponseContentDto>(result);
                    // The duplicate is identified by the posted item's own Guid, which is then
                    // used to unarchive and re-read it.
                    if (httpResContent.Code == "Duplicate")
                    {
                        if (UnarchiveItem(nomenclatureItem.Guid, "goods").Result)
                        {
                            var newNomenclatureSearchResponse = _httpClient.GetAsync($"v5/orgs/{_organizationId}/goods/{nomenclatureItem.Guid}").Result;
                            if (newNomenclatureSearchResponse.IsSuccessStatusCode)
                            {
                                var resContent = newNomenclatureSearchResponse.Content.ReadAsStringAsync().Result;
                                var nomenclatureRes = JsonConvert.DeserializeObject<NomenclatureItem>(resContent);
                                return nomenclatureRes;
                            }
                        }
                    } else
                    {
                        // Non-duplicate errors return null straight away; a failed unarchive or
                        // re-read falls through to the final null.
                        PluginContext.Log.Info($"Failed to add nomenclature item, because {response.ReasonPhrase}\n{result}!");
                        return null;
                    }

                }
            }
            catch (HttpRequestException httpRequestException)
            {
                PluginContext.Log.Error(httpRequestException.Message);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
            }

            return null;
        }

        // Операция разархивации элементов
        private async Task<bool> UnarchiveItem(string itemGuid, string endPointObj)
        {
            try
            {
                // POSTs with no body to the ":unarchive" action on the record's path; true is
                // returned only for a success status.
                var response = _httpClient.PostAsync($"v5/orgs/{_organizationId}/{endPointObj}/{itemGuid}:unarchive", null).Result;               

                if (response.IsSuccessStatusCode)
                {
                    PluginContext.Log.Info($"{endPointObj} item {itemGuid} was unarchive!");
                    return true;
                }
                else
                {
                    PluginContext.Log.Info($"Failed to unarchive {endPointObj} item, because {response.ReasonPhrase}!");
                    return false;
                }
                    
            }
            catch (HttpRequestException httpRequestException)
            {
                PluginContext.Log.Error(httpRequestException.Message);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
            }

            return false;
        }

        // Операция получения номенклатуры из LifePos
        public List<NomenclatureItem> GetNomenclature()
        {
            // Same paging loop as GetOutlets, over the goods endpoint.
            try
            {
                var result = new NomenclatureItems();
                var nomenclatures = new List<NomenclatureItem>();
                var pageToken = string.Empty;

                do
                {
                    result = JsonConvert.DeserializeObject<NomenclatureItems>(GetItemsPage($"v5/orgs/{_organizationId}/goods", pageToken, nameof(GetNomenclature)).Result);
                    pageToken = result.PageToken;
                    nomenclatures.AddRange(result.Items);
                } while (pageToken != null);

                foreach (var nomenclature in nomenclatures)
                    PluginContext.Log.Info($"Get nomenclature {SerializeObject(nomenclature)}!");

                return nomenclatures;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
            }

            return null;
        }

        // Операция получения ЕИ из LifePos
        public List<UomItem> GetUoms()
        {
            // Same paging loop as GetOutlets, over the units-of-measure endpoint.
            try
            {
                var result = new UomItems();
                var uoms = new List<UomItem>();
                var pageToken = string.Empty;

                do
                {
                    result = JsonConvert.DeserializeObject<UomItems>(GetItemsPage($"v5/orgs/{_organizationId}/uoms", pageToken, nameof(GetUoms)).Result);
                    pageToken = result.PageToken;
                    uoms.AddRange(result.Items);
                } while (pageToken != null);

                foreach (var uom in uoms)
                    PluginContext.Log.Info($"Get uom {SerializeObject(uom)}!");

                return uoms;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
            }

            return null;
        }

        // Операция загрузки ЕИ позиции в LifePos
        public async Task<UomItem> AddUom(UomItem uomItem)
        {
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(uomItem), Encoding.UTF8, "application/json");
                var response = _httpClient.PostAsync($"v5/orgs/{_organizationId}/uoms", content).Result;

                var result = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    var postUomRes = JsonConvert.DeserializeObject<UomItem>(result);
                    PluginContext.Log.Info("Uom item was added!" + Environment.NewLine + SerializeObject(postUomRes));
                    return postUomRes;
                }
                else
                {
                    var httpResContent = JsonConvert.DeserializeObject<HttpResponseContentDto>(result);
                    // Units use "NotUnique" rather than "Duplicate", and the error body names the
                    // existing record in ConflictWith. That record can have a different Guid from
                    // the posted item, so the returned unit may not carry uomItem's Guid.
                    if (httpResContent.Code == "NotUnique")
                    {
                        // The same error body is parsed a second time into the richer conflict
                        // shape, to read ConflictWith.
                        var conflictedUomItem = JsonConvert.DeserializeObject<ConflictedUomItem>(result);
                        if ( UnarchiveItem(conflictedUomItem.ConflictWith.Guid, "uoms").Result)
                        {
                            var newUomSerchResponse = _httpClient.GetAsync($"v5/orgs/{_organizationId}/uoms/{conflictedUomItem.ConflictWith.Guid}").Result;
                            if (newUomSerchResponse.IsSuccessStatusCode)
                            {
                                var resContent = newUomSerchResponse.Content.ReadAsStringAsync().Result;
                                var uomRes = JsonConvert.DeserializeObject<UomItem>(resContent);
                                return uomRes;
                            }
                        }
                    }
                    else
                    {
                        PluginContext.Log.Info($"Failed to add nomenclature item, because {response.ReasonPhrase}\n{result}!");
                        return null;
                    }
                }
            }
            catch (HttpRequestException httpRequestException)
            {
                PluginContext.Log.Error(httpRequestException.Message);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
            }

            return null;
        }

        // Получения категорий номенклатур из LifePos
        public List<ItemDTO> GetCategories()
        {
            // Same paging loop as GetOutlets, over goods categories; the path starts with '/', so
            // it resolves from the host root.
            try
            {
                var result = new CategorieItems();
                var categories = new List<ItemDTO>();
                var pageToken = string.Empty;

                do
                {
                    result = JsonConvert.DeserializeObject<CategorieItems>(GetItemsPage($"/v5/orgs/{_organizationId}/goods-categories", pageToken, nameof(GetCategories)).Result);
                    pageToken = result.PageToken;
                    categories.AddRange(result.Items);
                } while (pageToken != null);

                foreach (var categorie in categories)
                    PluginContext.Log.Info($"Get categories {SerializeObject(categorie)}!");

                return categories;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
            }

            return null;
        }

        // Операция загрузки полдного объета категорий номерклатуры в LifePos
        public async Task<ItemDTO> AddCategories(ItemDTO categorie)
        {
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(categorie), Encoding.UTF8, "application/json");
                var response = _httpClient.PostAsync($"v5/orgs/{_organizationId}/goods-categories", content).Result;

                var result = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    var categoryRes = JsonConvert.DeserializeObject<ItemDTO>(result);
                    PluginContext.Log.Info("Nomenclature item was added!");
                    return categoryRes;
                }
                else
                {
                    var httpResContent = JsonConvert.DeserializeObject<HttpResponseContentDto>(result);
                    // Handled like goods: the posted category's own Guid is used to unarchive and
                    // re-read the existing category.
                    if (httpResContent.Code == "Duplicate")
                    {
                        if (UnarchiveItem(categorie.Guid, "goods-categories").Result)
                        {
                            var newCategorySearchResponse = _httpClient.GetAsync($"v5/orgs/{_organizationId}/goods-categories/{categorie.Guid}").Result;
                            if (newCategorySearchResponse.IsSuccessStatusCode)
                            {
                                var resContent = newCategorySearchResponse.Content.ReadAsStringAsync().Result;
                                var categoryRes = JsonConvert.DeserializeObject<ItemDTO>(resContent);
                                return categoryRes;
                            }
                        }
                    }
                    else
                    {
                        // Other errors return null right away, while a failed unarchive or re-read
                        // falls through to the final null.
                        PluginContext.Log.Info($"Failed to add categories, because {response.ReasonPhrase}!" + Environment.NewLine + result);
                        return null;
                    }
                }
            }
            catch (HttpRequestException httpRequestException)
            {
                PluginContext.Log.Error(httpRequestException.Message);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
            }

            return null;
        }

        // Операция загрузки продаж в LifePos
        public async Task<SalesItemDTO> AddSales(SalesItemDTO deliveryToSend)
        {
            // Posts a sale and returns the server's copy; on failure it logs the reason, the
            // response body and the request that was sent.
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(deliveryToSend), Encoding.UTF8, "application/json");
                var response = _httpClient.PostAsync($"v5/orgs/{_organizationId}/deals/sales", content).Result;

                var result = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    var postSalesRes = JsonConvert.DeserializeObject<SalesItemDTO>(result);
                    PluginContext.Log.Info("Sales items was uploading!" + Environment.NewLine + SerializeObject(postSalesRes));
                    return postSalesRes;
                }
                else
                    PluginContext.Log.Info($"Failed to add sales, because {response.ReasonPhrase}!+ " + Environment.NewLine + $" + {result} + " + Environment.NewLine + SerializeObject(deliveryToSend));
            }
            catch (HttpRequestException httpRequestException)
            {
                PluginContext.Log.Error(httpRequestException.Message);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
            }

            return null;
        }

        // Операция получения статуса продаж
        public async Task<string> GetSaleStatus(string saleGuid)
        {
            try
            {
                // Returns only the Status field of the sale; any failure yields null.
                var response = _httpClient.GetAsync($"v5/orgs/{_organizationId}/deals/sales/{saleGuid}").Result;

                if (response.IsSuccessStatusCode)
                {
                    var res = await response.Content.ReadAsStringAsync();
                    var salesItem = JsonConvert.DeserializeObject<SalesItemDTO>(res);
                    return salesItem.Status;
                }
                else
                    PluginContext.Log.Error($"Failed to get sale item, because {response.ReasonPhrase}!");

            }
            catch (HttpRequestException httpRequestException)
            {
                PluginContext.Log.Error(httpRequestException.Message);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
            }

            return null;
        }
        
        // Операция получения информации о способах оплаты продажи
        public async Task<SaleItem> GetSalePaymentItems(string saleGuid)
        {
            try
            {
                // Reads the money documents of one sale; the body is read before the status check
                // so that failures can log it.
                var response = _httpClient.GetAsync($"v5/orgs/{_organizationId}/deals/sales/{saleGuid}/docs/money").Result;
                var result = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {                    
                    var saleItemsDTO = JsonConvert.DeserializeObject<SalePaymentItemsDTO>(result);
                    // Only the first money document is returned; an empty list makes First throw,
                    // and the method returns null.
                    return saleItemsDTO.SaleItems.First();
                }
                else
                    PluginContext.Log.Error($"Failed to get sale item, because {response.ReasonPhrase}\n{result}!");

            }
            catch (HttpRequestException httpRequestException)
            {
                PluginContext.Log.Error(httpRequestException.Message);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
            }

            return null;
        }

        // Операция воврата продаж в LifePos
        public async Task<RefundSaleItemDTO> RefundSales(RefundSaleItemDTO deliveryToRefund, string dealId)
        {
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(deliveryToRefund), Encoding.UTF8, "application/json");
                // The refund is posted under the money documents of the deal identified by dealId,
                // not by an id inside the request body.
                var response = _httpClient.PostAsync($"v5/orgs/{_organizationId}/deals/sales/{dealId}/docs/money/refunds", content).Result;

                var result = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    var postRefundRes = JsonConvert.DeserializeObject<RefundSaleItemDTO>(result);
                    PluginContext.Log.Info("Sales items was refund!" + Environment.NewLine + SerializeObject(postRefundRes));
                    return postRefundRes;
                }
                else
                    PluginContext.Log.Info($"Failed to add refund sales, because {response.ReasonPhrase}!+ " + Environment.NewLine + $" + {result} + " + Environment.NewLine + SerializeObject(deliveryToRefund));
            }
            catch (HttpRequestException httpRequestException)
            {
                PluginContext.Log.Error(httpRequestException.Message);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
            }

            return null;
        }

        // Операция получения всех продаж
        public List<SalesItemDTO> GetAllSales()
        {
            // Pages through all sales. The first request's query is "?page_token=&selection=all";
            // with token "t1" it becomes "?page_token=t1&selection=all".
            try
            {
                var result = new SaleItems();
                var sales = new List<SalesItemDTO>();
                var pageToken = string.Empty;

                do
                {
                    result = JsonConvert.DeserializeObject<SaleItems>(GetItemsPage($"v5/orgs/{_organizationId}/deals/sales", pageToken + "&selection=all", nameof(GetAllSales)).Result);
                    pageToken = result.PageToken;
                    // Sales pages expose their items through SalesItems rather than Items; unlike
                    // the other lists, these items are not logged one by one.
                    sales.AddRange(result.SalesItems);
                } while (pageToken != null);

                return sales;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
            }

            return null;
        }

        // Операция постраничного получения элементов
        private async Task<string> GetItemsPage(string endpoint, string pageToken = "", string funcName = "")
        {
            try
            {
                // The page token is inserted into the query string exactly as given; an empty
                // token requests the first page.
                var response = _httpClient.GetAsync($"{endpoint}?page_token={pageToken}").Result;

                // The body is read before the status check so that the failure log can include it.
                var result = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    PluginContext.Log.Error($"Get items recursive from {funcName}!");
                    return result;
                }else
                    PluginContext.Log.Error($"Failed to get items recursive from {funcName}, because {response.ReasonPhrase}!" + Environment.NewLine + result);
            }
            catch (HttpRequestException httpRequestException)
            {
                PluginContext.Log.Error(httpRequestException.Message);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
            }
            return null;
        }       

        // Операция удаления продажи
        public async Task<bool> DeleteSale(string salesId)
        {
            try
            {
                // Deletes a sale by id; returns true only on a success status and logs the body
                // otherwise.
                var response = _httpClient.DeleteAsync($"v5/orgs/{_organizationId}/deals/sales/{salesId}").Result;
                var result = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    PluginContext.Log.Info($"Sales item {salesId} was deleting!");
                    return true;
                }
                else
                    PluginContext.Log.Info($"Failed to delete sales, because {response.ReasonPhrase}!" + Environment.NewLine + result);
            }
            catch (HttpRequestException httpRequestException)
            {
                PluginContext.Log.Error(httpRequestException.Message);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
            }

            return false;
        }

        // Операция изменения курьера
        public async Task<bool> ChangeSaleCourier(string salesId, List<PatchRequestDto> request)
        {
            // Sends a list of patch operations as a JSON array to change a sale's courier; returns
            // true only on a success status.
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
                // The PATCH request is built by hand and sent through SendAsync on the shared
                // client, so the default headers and the Bearer token still apply.
                var httpMethod = new HttpMethod("PATCH");
                var requestMessage = new HttpRequestMessage(httpMethod, $"v5/orgs/{_organizationId}/deals/sales/{salesId}") { Content = content };
                var response = _httpClient.SendAsync(requestMessage).Result;
                var result = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    PluginContext.Log.Info($"Courier was changed for sale {salesId}!");
                    return true;
                }
                else
                    PluginContext.Log.Info($"Failed to changed courier, because {response.ReasonPhrase}!" + Environment.NewLine + result);
            }
            catch (HttpRequestException httpRequestException)
            {
                PluginContext.Log.Error(httpRequestException.Message);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
            }

            return false;
        }
    }
}
