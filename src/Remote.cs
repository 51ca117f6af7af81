/*
 * Wraps the program's HTTP calls to its own web service and to external dictionary and translation
 * APIs, and stores locally what comes back. Service calls go through DoRemoteCall for JSON text or
 * DoRemoteCallBin for binary streams, and both append a query string to WebService. Authenticated
 * actions first call GetRemoteUsrToken, which puts a fresh token into LocalData, so
 * LocalData.userkey and pass must already be set, as DoLogin does. Results are returned as JSON
 * strings, merged into a LiteDB bookmark collection, or written to disk as book and cover files.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using LiteDB;
using System.Linq;
using System.Text.RegularExpressions;

namespace VelroTo
{
    /// <summary>
    /// Stateless static helper; all session state it reads or writes lives in LocalData.
    /// </summary>
    class Remote
    {


        #region OXFORD

        /// <summary>
        /// An OxfordApi app setting overrides this endpoint; the default is used only when the key
        /// is absent.
        /// </summary>
        static string URL_OxfordApi = System.Configuration.ConfigurationManager.AppSettings["OxfordApi"] ?? "https://od-api.oxforddictionaries.com:443/api/v2/entries/";
        
        static string OXFORD_appid = "YOUR_OXFORD_APP_ID";
        static string OXFORD_key = "YOUR_OXFORD_APP_KEY";

        /// <summary>
        /// Returns the raw response body. On any failure it returns a small JSON object with
        /// success false, the same shape DoRemoteCall uses, so callers can parse both outcomes
        /// alike.
        /// </summary>
        public static string DoOXFORD_Definition(String word)
        {
            String rs = "";
            try
            {
                // The language segment is fixed to "es/". strictMatch=false asks for non-exact
                // matches as well.
                var myReq = WebRequest.Create(URL_OxfordApi + "es/" + word + "?fields=definitions&strictMatch=false");
                myReq.Method = "GET";
                myReq.Timeout = 12000;
                myReq.ContentType = "application/json";
                myReq.Headers.Add("app_id", OXFORD_appid);
                myReq.Headers.Add("app_key", OXFORD_key);

                WebResponse wr = myReq.GetResponse();
                Stream receiveStream = wr.GetResponseStream();


                StreamReader reader = new StreamReader(receiveStream);
                rs = reader.ReadToEnd();
                wr.Close();
            }
            catch (Exception e)
            {
                // The exception message is pasted into the JSON as-is.
                rs = "{\"success\":false,\"error\":\"" + e.Message + "\" }";
            }
            return rs;
        }

        #endregion

        /// <summary>
        /// Every DoRemoteCall and DoRemoteCallBin URL is this prefix plus an "?a=..." action query.
        /// </summary>
        public static readonly string WebService = System.Configuration.ConfigurationManager.AppSettings["WebService"] ?? "https://ebooks-service.example/ws/";
        private static string BaseWebURL = "https://ebooks-service.example/";
        /// <summary>
        /// Static initializers run in textual order, so BaseWebURL must stay declared above these
        /// two fields. Otherwise it would still be null here, and the URL would be just
        /// "Nusr.aspx".
        /// </summary>
        public static readonly string URLregistro = BaseWebURL + "Nusr.aspx";
        public static readonly string URLPass = BaseWebURL + "Opass.aspx";

        /// <summary>
        /// Sends a GET to WebService plus qstring and returns the body text. Any exception,
        /// including network errors and HTTP error statuses, becomes {"success":false,"error":...}.
        /// Callers therefore test the success flag rather than catching exceptions.
        /// </summary>
        public static string DoRemoteCall(string qstring)
        {

            String rs = "";
            try
            {

                var myReq = WebRequest.Create(WebService + qstring);

                WebResponse wr = myReq.GetResponse();
                Stream receiveStream = wr.GetResponseStream();

                
                StreamReader reader = new StreamReader(receiveStream);
                 rs = reader.ReadToEnd();
                wr.Close();
            }
            catch (Exception e)
            {
                rs = "{\"success\":false,\"error\":\"" + e.Message + "\" }";
            }
            return rs;
        }
        /// <summary>
        /// Returns the open response stream, or null on any failure. The caller owns the stream and
        /// must read and close it, as SaveLibroLocal does.
        /// </summary>
        public static Stream DoRemoteCallBin(string qstring)
        {

            Stream rs = null;
            try
            {

                var myReq = WebRequest.Create(WebService + qstring);

                WebResponse wr = myReq.GetResponse();

                // The WebResponse is not closed here, because closing it would end the stream
                // being returned.
                rs = wr.GetResponseStream();


            }
            catch (Exception)
            {
                return null;
            }
            return rs;
        } 



        /// <summary>
        /// Exchanges the stored userkey and password for a token. It also records when the token
        /// was obtained. Callers run this right before each call that sends "t=".
        /// </summary>
        public static void GetRemoteUsrToken()
        {

            dynamic tkJson = JsonConvert.DeserializeObject(DoRemoteCall("?a=gTU&i=" + WebUtility.UrlEncode(LocalData.userkey) + "&p=" + WebUtility.UrlEncode(LocalData.pass)));

            LocalData.token = tkJson.token;
            LocalData.lastTokenDate = DateTime.Now;


        }


        /// <summary>
        /// Returns {"success":true} only when the service reports success and at least one matching
        /// user row. Zero rows maps to "invalid login", and a failed call or success not true maps
        /// to "no conection". Only on success are the credentials persisted via WriteUserLocal and
        /// the session fields in LocalData filled.
        /// </summary>
        public static string DoLogin(string username, string pass, string save)
        {

            string responsejson = "{\"success\":true}";
            dynamic tkJson = JsonConvert.DeserializeObject(DoRemoteCall("?a=gLU&username=" + WebUtility.UrlEncode(username) + "&pass=" + WebUtility.UrlEncode(pass)));
            if (tkJson.success == true)
            {
                if (Convert.ToInt32(tkJson.totalrs) > 0)
                {
                    // Only the first row is used if the service returns several.
                    string newuserkey = tkJson.rs[0].userkey;
                    string nombre = tkJson.rs[0].nombre;
                    LocalData.WriteUserLocal(username, newuserkey, nombre, pass, save);
                    LocalData.userkey = newuserkey;
                    LocalData.pass = pass;
                    LocalData.nombre = nombre;
                    LocalData.username = username;
                    LocalData.equipmentid = LocalData.GetProcId();
                    LocalData.logged = true;
                }
                else
                {
                    responsejson = "{\"success\":false,\"reason\":\"invalid login\"}";
                }
            }
            else
            {
                responsejson = "{\"success\":false,\"reason\":\"no conection\"}";
            }

            return responsejson;
        }



        /// <summary>
        /// Pulls the server's bookmarks for one licence and adds each one missing from the local
        /// database. Local bookmarks are never removed or updated here. If success is not true,
        /// nothing happens.
        /// </summary>
        public static void UpdateLocalMarcadores(string licencia)
        {
            GetRemoteUsrToken();

            dynamic tkJson = JsonConvert.DeserializeObject(DoRemoteCall("?a=gLMarc&l=" + WebUtility.UrlEncode(licencia) + "&u=" + WebUtility.UrlEncode(LocalData.userkey) + "&t=" + WebUtility.UrlEncode(LocalData.token)));
            if (tkJson.success == true)
            {
                // totalrs, not the array length, sets the loop bound, so the two are assumed to
                // agree.
                int totrows = Convert.ToInt32(tkJson.totalrs);
                for (int h = 0; h < totrows; h++)
                {
                    LicenciaMarcador marc = new LicenciaMarcador();

                    marc.page = Convert.ToInt32(tkJson.rs[h].page);
                    marc.licencia = licencia;
                    marc.datemarcador = tkJson.rs[h].datemarcador;
                    marc.texto = tkJson.rs[h].texto;
                    marc.etiqueta = tkJson.rs[h].etiqueta;

                    CompareLocalMarc(marc);

                }


            }

        }
        /// <summary>
        /// Inserts remote unless a local bookmark already has the same page, licence and text. The
        /// date and label do not take part in the comparison.
        /// </summary>
        private static void CompareLocalMarc(LicenciaMarcador remote)
        {
            string licencia= remote.licencia;
            using (var db = new LiteDatabase(LocalData.LocalDb))
            {
                var col = db.GetCollection <LicenciaMarcador>("licenciamarcadores", BsonAutoId.ObjectId);
                // The Where clause does the matching; the Find call returns the whole collection
                // (limit Int32.MaxValue).
                int count = col.Find(x => licencia.Equals(licencia), 0, Int32.MaxValue).Where(t => t.page== remote.page && t.licencia == licencia && t.texto==remote.texto).Count();
                if (count == 0)
                      {
                    col.Insert(remote);
                }
            }
        }

        /// <summary>
        /// Downloads the book file to AppdirPath as "&lt;licencia&gt;.dcmf", then its cover to
        /// AppdirPortadas as "&lt;licencia&gt;.png". The result depends only on the book download.
        /// A failed cover download still returns true, and if the book fails the cover is not
        /// attempted.
        /// </summary>
        public static bool SaveLibroLocal(string licencia, string itemkey)
        {
            GetRemoteUsrToken();
            bool rs = false;
            Stream stream = DoRemoteCallBin("?a=gBook&l=" + WebUtility.UrlEncode(licencia) + "&e=" + WebUtility.UrlEncode(LocalData.equipmentid) + "&t=" + WebUtility.UrlEncode(LocalData.token) + "&i=" + WebUtility.UrlEncode(LocalData.userkey) + "&s=windows");
            if (stream != null)
            {
                rs = true;
                // FileMode.Create overwrites an earlier copy of the same licence.
                FileStream lFileStream = new FileStream(Path.Combine(LocalData.AppdirPath, licencia + ".dcmf"), FileMode.Create);
                stream.CopyTo(lFileStream);
                stream.Close();

                stream.Dispose();
                lFileStream.Close();
                lFileStream.Dispose();

                // A new token is fetched before the cover request as well, so each download
                // carries a freshly issued token.
                GetRemoteUsrToken();
                Stream stream2 = DoRemoteCallBin("?a=gBP&i=" + WebUtility.UrlEncode(LocalData.userkey) + "&b=" + WebUtility.UrlEncode(itemkey) + "&t=" + WebUtility.UrlEncode(LocalData.token));
                if (stream2 != null)
                {
                    FileStream lFileStream2 = new FileStream(Path.Combine(LocalData.AppdirPortadas, licencia + ".png"), FileMode.Create);
                    stream2.CopyTo(lFileStream2);
                    stream2.Close();

                    stream2.Dispose();
                    lFileStream2.Close();
                    lFileStream2.Dispose();
                }
            }
            return rs;


        }
        /// <summary>
        /// Escapes a string for embedding inside a JSON string literal. Backslashes must be doubled
        /// first; otherwise the backslashes added before quotes would be doubled too. Example:
        /// a"b\c becomes a\"b\\c. A null input is returned as null.
        /// </summary>
        public static String cleanCadService(String cadena)
        {
            if (cadena != null)
            {

                cadena = cadena.Replace("\\", "\\\\");

                cadena = Regex.Replace(cadena, "\"", "\\\"");
            }
            return cadena;

        }

        /// <summary>
        /// POSTs a one-element array [{"Text": text}] and returns {"success":true,"text":...}
        /// holding the first translation. Unlike DoRemoteCall, failures are not caught, so network
        /// or parse errors reach the caller as exceptions.
        /// </summary>
        public static string DoAzureTranslate(string text, string lang)
        {



            string host = "https://api.cognitive.microsofttranslator.com";
            string key = "YOUR_TRANSLATOR_SUBSCRIPTION_KEY";

            string route = "/translate?api-version=3.0";
            string params_ = "&to=" + lang;
            string uri = host + route + params_;

            string textToTranslate = JsonConvert.SerializeObject(new object[] { new { Text = text } });


            WebRequest WebReqObj = WebRequest.Create(uri);
            WebReqObj.Method = "POST";
            WebReqObj.Headers.Add("Ocp-Apim-Subscription-Key", key);
            WebReqObj.ContentType = "application/json";


            byte[] byteText = Encoding.UTF8.GetBytes(textToTranslate);

            // ContentLength is the UTF-8 byte count, which can exceed text.Length for accented
            // characters.
            WebReqObj.ContentLength = byteText.Length;

            Stream requestStream = WebReqObj.GetRequestStream();
            requestStream.Write(byteText, 0, byteText.Length);
            requestStream.Close();
            HttpWebResponse response = (HttpWebResponse)WebReqObj.GetResponse();
            Stream responseStream = response.GetResponseStream();
            var json = new StreamReader(responseStream).ReadToEnd();
            responseStream.Close();
            response.Close();


            dynamic o = JsonConvert.DeserializeObject(json);

            // Takes the first translation of the first (only) input item.
            string textTranslated = o[0].translations[0].text;
            textTranslated = "{\"success\":true,\"text\":\"" + cleanCadService(textTranslated) + "\"}";




            return textTranslated;


        }



        /// <summary>
        /// Formats as year/MM/dd HH:mm:ss in 24-hour time, e.g. month 3, day 7, hour 9 gives
        /// ".../03/07 09:...". The year is not padded.
        /// </summary>
        public static string DtToStringDb(DateTime dt)
        {
            return dt.Year.ToString() +
                   "/" +
                   fillZero(dt.Month) +
                   "/"
                   + fillZero(dt.Day)
                   + " "
                   + fillZero(dt.Hour)
                   + ":"
                   + fillZero(dt.Minute)
                   + ":"
                   + fillZero(dt.Second);
        }

        /// <summary>
        /// Left-pads values 0–9 to two digits, so 5 becomes "05" and 12 stays "12".
        /// </summary>
        static string fillZero(int number)
        {
            string rs = number.ToString();
            if (number < 10)
            { rs = "0" + number.ToString(); }
            return rs;
        }
    }
}
