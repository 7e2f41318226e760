/*
 * Sends form-encoded POST requests and returns the response body as a string. Subclasses pick the
 * endpoint by overriding Path, which is appended to the BaseUrl setting with no separator added.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;

namespace TimeRecoderClient.API
{
    class ApiBase
    {
        /// <summary>
        /// One client is reused across all instances and calls.
        /// </summary>
        private static readonly HttpClient mHttpClient = new HttpClient();
        private static String BASE_URL
        {
            get { return Properties.Settings.Default.BaseUrl; }
        }
        public static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public virtual string Path
        {
            get { return null; }
        }

        public async Task<string> Post(Dictionary<string, string> parameters)
        {
            // With the base Path of null, the request goes to BaseUrl itself.
            var url = BASE_URL + Path;
            logger.Debug(BASE_URL + Path);

            var content = new FormUrlEncodedContent(parameters);

            // POST要求（送信）
            var response = await mHttpClient.PostAsync(new Uri(url), content);
            // Only the status check and body reading are caught here, and both return null; an
            // exception thrown by PostAsync reaches the caller.
            try
            {
                // HTTP status codeが2xx以外の場合は例外発生
                response.EnsureSuccessStatusCode();
                // レスポンスボディを文字列で読み込む
                var responseString = await response.Content.ReadAsStringAsync();
                logger.Debug(responseString);
                return responseString;
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
                return null;
            }
        }
    }
}
