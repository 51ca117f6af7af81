/*
 * Runs the application's web server in-process against a book service on port 8821, and calls the
 * jobs over HTTP as the window's browser does. ServerFixture is made once for the test class. It
 * points XDG_DATA_HOME at a new temporary folder, and starts the Python service from the stubs
 * folder only when nothing answers on 8821. It then runs the server on port 8820 through the
 * non-public Program.CreateWebServer, found by reflection. All tests share that server, its local
 * folder and the service, so state one test leaves can be seen by the next; that is why most tests
 * begin with Login. Dispose cancels the server and stops the service process only if this fixture
 * started it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VelroTo.Tests
{
    /// <summary>
    /// Starts the book service replacement when it is not running, and the server that Program.CreateWebServer
    /// builds, with the local data in a temporary folder.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>
        /// Program is looked up by name in the assembly that holds Data. If its name or namespace
        /// differs, this is null and Start fails with a NullReferenceException.
        /// </summary>
        public static readonly Type ProgramType = typeof(Data).Assembly.GetType("VelroTo.Program");
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        readonly Process service;

        public ServerFixture()
        {
            // The folder is set before the server is built, and the GUID gives every fixture a
            // folder of its own, so no run sees an earlier run's data.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "velroto-" + Guid.NewGuid()));
            if (!Listening(8821))
            {
                string root = AppDomain.CurrentDomain.BaseDirectory;
                // Walks up from the test binaries to the first folder holding stubs. If none
                // exists, GetDirectoryName ends at null and Path.Combine throws.
                while (!Directory.Exists(Path.Combine(root, "stubs")))
                    root = Path.GetDirectoryName(root);
                service = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(root, "stubs", "ebooks-service", "service.py") + "\"") { UseShellExecute = false });
                // Polls up to 100 times, 100 ms apart, so about ten seconds. If the service is
                // still not up, the fixture goes on and the calls that need the service fail.
                for (int i = 0; i < 100 && !Listening(8821); i++)
                    Thread.Sleep(100);
            }
            // The returned task is not kept; the server runs until Dispose cancels the token.
            Start("http://localhost:8820", cancel.Token);
        }

        /// <summary>
        /// Invokes the static factory with the URL and runs the server until the token is
        /// cancelled. The window test uses it too, for a second server on its own port.
        /// </summary>
        public static Task Start(string url, CancellationToken token)
        {
            var server = (EmbedIO.WebServer)ProgramType.GetMethod("CreateWebServer", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { url });
            return server.RunAsync(token);
        }

        static bool Listening(int port)
        {
            // A successful TCP connect to loopback counts as listening. Only SocketException means
            // no, so any other failure propagates.
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        public void Dispose()
        {
            cancel.Cancel();
            // service is null when an already running service was found, so only a process started
            // by this fixture is killed.
            service?.Kill();
        }
    }

    /// <summary>
    /// The jobs, called over HTTP with the header, as the window's browser calls them.
    /// </summary>
    public class JobsTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// The first four bytes the image answers must begin with; tests compare them with Take(4).
        /// </summary>
        static readonly byte[] Png = { 0x89, (byte)'P', (byte)'N', (byte)'G' };

        /// <summary>
        /// Calls made through these helpers carry this header. The header test below checks that
        /// the API answers an empty body without it.
        /// </summary>
        static WebClient Client()
        {
            var client = new WebClient { Encoding = Encoding.UTF8 };
            client.Headers["DCReaderHeader"] = "JalraTiaHeader";
            return client;
        }

        static string Get(string path)
        {
            using (var client = Client()) return client.DownloadString("http://localhost:8820" + path);
        }

        static byte[] Bytes(string path)
        {
            using (var client = Client()) return client.DownloadData("http://localhost:8820" + path);
        }

        /// <summary>
        /// DateParseHandling.None keeps dates as the strings the server sent, so the loan test can
        /// parse them itself. The query is appended as given, so callers must escape their values.
        /// </summary>
        static JObject Api(string query) =>
            JsonConvert.DeserializeObject<JObject>(Get("/api/data?" + query), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

        /// <summary>
        /// Asserts success instead of returning it, so a failed login ends the test at once. s is
        /// passed through so the user-data test can log in with and without saving.
        /// </summary>
        static void Login(string user = "ana", string pass = "ana123", string save = "1") =>
            Assert.True((bool)Api($"a=login&u={user}&p={pass}&s={save}")["success"]);

        static string Download(JToken licence)
        {
            // Every property of the licence object goes back to getLicencia as an escaped query
            // field. For example, licencia L1 with itemkey K gives licencia=L1&itemkey=K.
            string fields = string.Join("&", ((JObject)licence).Properties().Select(p => p.Name + "=" + Uri.EscapeDataString((string)p.Value)));
            Assert.True((bool)Api("a=getLicencia&" + fields)["success"]);
            return (string)licence["licencia"];
        }

        static string BorrowedEpub()
        {
            // Logs in as the default user, borrows book 1 of client 1 for 7 days and downloads it.
            // The EPUB tests rely on that book being an EPUB.
            Login();
            return Download(Api("a=getOffline&idcliente=1&ndias=7&idlibro=1")["rs"]);
        }

        static string Perpetual(string licencia)
        {
            Login();
            // First throws if the user's perpetual items do not include the licence asked for.
            return Download(Api("a=getremoteitems&prestamo=&perpetuidad=1&vigente=1&descargada=")["rs"].First(l => (string)l["licencia"] == licencia));
        }

        static string Shown(Form form, string awaited)
        {
            string shown = "";
            // Polls about every 100 ms, up to 150 times, which is about 15 seconds. The text is
            // read on the form's thread through Invoke, since the text box belongs to that thread.
            // The method returns whatever was last shown, so the caller's assertion reports a
            // timeout.
            for (int i = 0; i < 150 && !shown.Contains(awaited); i++)
            {
                Thread.Sleep(100);
                if (form.IsHandleCreated)
                    shown = (string)form.Invoke((Func<string>)(() => form.Controls[0].Text));
            }
            return shown;
        }

        [Fact]
        public void Start_WindowShowsTheLoginViewAndClosingItStopsTheServer()
        {
            var stop = new CancellationTokenSource();
            Task server = ServerFixture.Start("http://localhost:8830", stop.Token);
            // WaitForUserBreakAsync is public and static, and takes the action that stops the
            // server. The window it opens is then found among Application.OpenForms.
            var window = (Task)ServerFixture.ProgramType.GetMethod("WaitForUserBreakAsync").Invoke(null, new object[] { (Action)stop.Cancel });
            Form form = null;
            for (int i = 0; i < 100 && form == null; i++, Thread.Sleep(100))
                form = Application.OpenForms.Cast<Form>().FirstOrDefault();
            Assert.Equal("Spiral Reader", form.Text);
            // Checks that the window runs on an STA thread.
            Assert.Equal(ApartmentState.STA, (ApartmentState)form.Invoke((Func<ApartmentState>)(() => Thread.CurrentThread.GetApartmentState())));
            string shown = Shown(form, "<form");
            Assert.Contains("<title>Spiral Reader</title>", shown);
            Assert.Contains("name=\"u\"", shown);
            var browser = (CefSharp.WinForms.ChromiumWebBrowser)form.Controls[0];
            // A load in the window goes through Form1's request handler. The JSON answer therefore
            // shows that the window's own calls reach the API, as Client's calls do.
            form.Invoke((Action)(() => browser.Load(LocalData.baseLocalURL + "api/data?a=listLicencia")));
            Assert.StartsWith("{\"success\":true", Shown(form, "success"));
            form.Invoke((Action)form.Close);
            // Closing the form must end the window task and, through the stop action, the server,
            // within ten seconds each.
            Assert.True(window.Wait(10000) && server.Wait(10000));
        }

        [Fact]
        public void View_ComposesHeadAndBodyAndSkipsNamesOutsideView()
        {
            // Asks for two views, one of them outside the view folder, and for two scripts, one
            // with an escaped quote, plus a file name. The asserts check that the quote comes back
            // HTML-encoded, that the file becomes a script variable, and that the config file is
            // not included.
            string page = Get("/view/?v=login.html,../VelroTo.exe.config&s=lector.js,notas%22.js&f=libro");
            Assert.Contains("<script src=\"/script/lector.js?v=", page);
            Assert.Contains("<script src=\"/script/notas&quot;.js?v=", page);
            Assert.Contains("var file=\"libro\";", page);
            Assert.Contains("<body><form", page);
            Assert.DoesNotContain("appSettings", page);
            // The view route must also work without the trailing slash.
            Assert.Contains("<form", Get("/view?v=login.html"));
        }

        [Fact]
        public void StaticFiles_AreServedFromWsvAndAnythingElseIsNotFound()
        {
            Assert.Contains("uikit", Get("/uikit/css/uikit.min.css"));
            Assert.Contains("jQuery v3.6.0", Get("/script/jquery-3.6.0.min.js"));
            // A file that no module serves must end as 404.
            var error = Assert.Throws<WebException>(() => Get("/script/none.js"));
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)error.Response).StatusCode);
        }

        [Fact]
        public void Api_AnswersNothingWithoutTheHeader()
        {
            Login();
            using (var client = new WebClient())
            {
                Assert.Equal("", client.DownloadString("http://localhost:8820/api/data?a=usrdata"));
                Assert.Empty(client.DownloadData("http://localhost:8820/api/f/LIC-PDF-100"));
            }
        }

        [Fact]
        public void Login_RefusesAWrongPasswordAndKeepsTheUser()
        {
            // A wrong password gives a reason rather than an error, and the good login after it
            // must still succeed.
            Assert.Equal("invalid login", (string)Api("a=login&u=ana&p=wrong&s=1")["reason"]);
            Login();
            // Logging in must also create the covers folder.
            Assert.True(Directory.Exists(LocalData.AppdirPortadas));
            Assert.Equal("U100", (string)Api("a=usrdata")["rs"]["userkey"]);
        }

        [Fact]
        public void UserData_IsLoadedFromTheStoreWithThePasswordOnlyWhenSaved()
        {
            foreach (var save in new[] { "1", "0" })
            {
                Login(save: save);
                // Clearing the in-memory user makes usrdata reload it from the store. The password
                // must come back only for the login saved with s=1.
                LocalData.logged = false;
                LocalData.pass = null;
                Assert.Equal("ana", (string)Api("a=usrdata")["rs"]["username"]);
                Assert.Equal(save == "1" ? "ana123" : null, LocalData.pass);
            }
        }

        [Fact]
        public void UserData_UpdateChangesTheNameAtTheService()
        {
            Login("luis", "luis456");
            // The new name holds an escaped space and ampersand, so it must arrive decoded once
            // and read back as "Luis & G." after the next login.
            Assert.True((bool)Api("a=uusrdata&nombre=Luis%20%26%20G.&password=&npassword=")["success"]);
            Login("luis", "luis456");
            Assert.Equal("Luis & G.", (string)Api("a=usrdata")["rs"]["nombre"]);
        }

        [Fact]
        public void Logout_ForgetsTheLocalUser()
        {
            Login();
            Api("a=removelocal");
            Assert.False((bool)Api("a=usrdata")["success"]);
        }

        [Fact]
        public void Token_IsFreshForTheUser()
        {
            Login();
            // Two calls in a row must give different tokens for the same user key.
            JObject first = Api("a=getToken"), second = Api("a=getToken");
            Assert.Equal("U100", (string)first["u"]);
            Assert.NotEmpty((string)first["t"]);
            Assert.NotEqual((string)first["t"], (string)second["t"]);
        }

        [Fact]
        public void MyLicences_AreFilteredByTheFlagsAndTheShelf()
        {
            // Perpetual downloads the licence first. The query with descargada=1 and shelf=1 must
            // then list it with perpetuidad 1, and the prestamo=1 query must not list it.
            Perpetual("LIC-PDF-100");
            JToken shelf = Api("a=getremoteitems&prestamo=&perpetuidad=1&vigente=1&descargada=1&shelf=1")["rs"];
            Assert.Contains(shelf, l => (string)l["licencia"] == "LIC-PDF-100");
            Assert.All(shelf, l => Assert.Equal(1, (int)l["perpetuidad"]));
            Assert.DoesNotContain(Api("a=getremoteitems&prestamo=1&perpetuidad=&vigente=&descargada=")["rs"], l => (string)l["licencia"] == "LIC-PDF-100");
        }

        [Fact]
        public void Codes_AreRedeemedIntoALicenceOnce()
        {
            Login();
            // The code made for book 2 must validate once to book 2; the second validation of the
            // same code must fail.
            string code = (string)Api("a=getCode&idpromoc=1&prestamo=0&perpetuidad=1&nprestamo=0&idlibro=2")["rs"]["codigo"];
            Assert.Equal(2, (int)Api("a=validateCode&codigo=" + code)["rs"]["idlibro"]);
            Assert.False((bool)Api("a=validateCode&codigo=" + code)["success"]);
        }

        [Fact]
        public void Libraries_ListSearchPagesAndLogo()
        {
            Login();
            Assert.Equal(2, (int)Api("a=getBiblioteca")["totalrs"]);
            Assert.Equal(2, (int)Api("a=getBooksBiblioteca&idcliente=1&bibliosearch=manual&page=1&limit=10")["rs"].Single()["idlibro"]);
            // With limit 1, totalrs still counts every match, here 2, while page 2 holds only the
            // second book, id 3.
            JObject secondPage = Api("a=getBooksBiblioteca&idcliente=1&bibliosearch=&page=2&limit=1");
            Assert.Equal(2, (int)secondPage["totalrs"]);
            Assert.Equal(3, (int)secondPage["rs"].Single()["idlibro"]);
            Assert.Equal(Png, Bytes("/api/rl/central.png").Take(4));
        }

        [Fact]
        public void Borrow_LendsTheBookForTheDaysAsked()
        {
            Login();
            JToken loan = Api("a=getOffline&idcliente=1&ndias=7&idlibro=1")["rs"];
            // The two licence dates must be exactly 7 days apart, matching ndias=7.
            Assert.Equal(7, (DateTime.Parse((string)loan["f_vencimiento"]) - DateTime.Parse((string)loan["f_licencia"])).TotalDays);
            JToken loans = Api("a=getremoteitems&prestamo=1&perpetuidad=0&vigente=1&descargada=0")["rs"];
            Assert.Contains(loans, l => (string)l["licencia"] == (string)loan["licencia"]);
        }

        [Fact]
        public void Download_KeepsTheBookAndItsCoverLocally()
        {
            string licencia = BorrowedEpub();
            // After the download, checkbook, the local list and the local cover route must all
            // know the licence.
            Assert.True((bool)Api("a=checkbook&licencia=" + licencia)["success"]);
            Assert.Contains(Api("a=listLicencia")["rs"], b => (string)b["licencia"] == licencia);
            Assert.Equal(Png, Bytes("/api/lp/" + licencia).Take(4));
        }

        [Fact]
        public void Download_IsRefusedForALicenceOfAnotherUser()
        {
            Login("luis", "luis456");
            // Another user's licence must not be downloaded.
            Assert.False((bool)Api("a=getLicencia&licencia=LIC-PDF-100&itemkey=K-PDF-2")["success"]);
        }

        [Fact]
        public void Shelf_KnowsWhatIsNotHereAndShowsRemoteCovers()
        {
            Login();
            Assert.False((bool)Api("a=checkbook&licencia=LIC-NEVER")["success"]);
            Assert.Equal(Png, Bytes("/api/rp/K-PDF-2").Take(4));
        }

        [Fact]
        public void ReadPdf_AnswersTheBookContent()
        {
            // The file route must answer the raw book, checked by its PDF header.
            Assert.StartsWith("%PDF-1.4", Get("/api/f/" + Perpetual("LIC-PDF-100")));
        }

        [Fact]
        public void ReadEpub_IndexFirstChapterAndFilesWithLinksRewritten()
        {
            string licencia = BorrowedEpub();
            var index = Api("a=getEpubIndex&licencia=" + licencia)["rs"].Select(c => (string)c["filename"]);
            // The index must be flat and in order, including a second entry into cap2 with a
            // fragment.
            Assert.Equal(new[] { "OEBPS/Text/cap1.xhtml", "OEBPS/Text/cap2.xhtml", "OEBPS/Text/cap2.xhtml#puente" }, index);
            string book = "http://localhost:8820/epubview/" + licencia + "?f=";
            // Without f, the first chapter is served. Its relative links must become absolute
            // /epubview addresses with f set to the path inside the book, and a mark.min.js script
            // must be added.
            string chapter = Get("/epubview/" + licencia);
            Assert.Contains("<h1 id=\"orilla\">", chapter);
            Assert.Contains("href=\"" + book + "OEBPS/Styles/estilo.css\"", chapter);
            Assert.Contains("src=\"" + book + "OEBPS/Images/rio.png\"", chapter);
            Assert.Contains("href=\"" + book + "OEBPS/Text/cap2.xhtml\"", chapter);
            Assert.Contains("<script src=\"/script/mark.min.js\"></script>", chapter);
            // In CSS, url() with and without further values must be rewritten, and an absolute url
            // must stay as it is.
            string css = Get("/epubview/" + licencia + "?f=OEBPS/Styles/estilo.css");
            Assert.Contains("h1 { background: url(" + book + "OEBPS/Images/rio.png) no-repeat; }", css);
            Assert.Contains("h2 { background: url(" + book + "OEBPS/Images/rio.png); }", css);
            Assert.Contains("p { background: url(https://www.example.com/papel.png); }", css);
            // A link from a file in a subfolder must come out as OEBPS/Text/cap1.xhtml, and an
            // absolute image source must stay as it is.
            string nota = Get("/epubview/" + licencia + "?f=OEBPS/Text/notas/nota1.xhtml");
            Assert.Contains("href=\"" + book + "OEBPS/Text/cap1.xhtml\"", nota);
            Assert.Contains("src=\"https://www.example.com/rio.png\"", nota);
            Assert.Contains("<h1 id=\"poema\">", Get("/epubview/" + Perpetual("LIC-EPUB-300")));
            // Images inside the book must come back as bytes, not text.
            Assert.Equal(Png, Bytes("/epubview/" + licencia + "?f=OEBPS/Images/rio.png").Take(4));
        }

        [Fact]
        public void WhereIWas_AnswersTheNewestPageAndChapter()
        {
            // L-16 needs no login or download. Saving page 7 and then 9 must read back 9, and a
            // licence never saved must give success false.
            Api("a=savePageLocal&licencia=L-16&page=7");
            Assert.Equal(7, (int)Api("a=getLastPage&licencia=L-16")["rs"]["pageview"]);
            Api("a=savePageLocal&licencia=L-16&page=9");
            Assert.Equal(9, (int)Api("a=getLastPage&licencia=L-16")["rs"]["pageview"]);
            Api("a=saveViewLocal&licencia=L-16&filename=OEBPS/Text/cap2.xhtml");
            Assert.Equal("OEBPS/Text/cap2.xhtml", (string)Api("a=getLastView&licencia=L-16")["rs"]["filename"]);
            Assert.False((bool)Api("a=getLastPage&licencia=L-none")["success"]);
        }

        [Fact]
        public void PdfBookmarks_AreKeptLocallyAndSyncedBackFromTheService()
        {
            string licencia = BorrowedEpub();
            // Three bookmarks are saved with unique text, two of them on page 3. Removing one of
            // the two leaves a single bookmark there. After syncMarc, getAllMarcador must list all
            // three, so the test expects the service still to hold the removed one.
            foreach (var page in new[] { 3, 3, 5 })
                Api($"a=saveMarcador&licencia={licencia}&page={page}&texto=marca{Guid.NewGuid():N}%20%26%20nota&etiqueta=e");
            JToken onPage3 = Api($"a=getPageMarcador&licencia={licencia}&page=3")["rs"];
            Assert.Equal(2, onPage3.Count());
            Assert.True((bool)Api("a=removeMarcador&id=" + onPage3[0]["Id"])["success"]);
            Assert.Single(Api($"a=getPageMarcador&licencia={licencia}&page=3")["rs"]);
            Get("/api/data?a=syncMarc&licencia=" + licencia);
            Assert.Equal(3, Api("a=getAllMarcador&licencia=" + licencia)["rs"].Count());
        }

        [Fact]
        public void EpubBookmarks_AreKeptLocallyByChapter()
        {
            Api("a=saveEpubMarcador&licencia=L-18&filename=cap1&texto=agua&etiqueta=e");
            Api("a=saveEpubMarcador&licencia=L-18&filename=cap2&texto=puente&etiqueta=e");
            JToken cap1 = Api("a=getEpubMarcador&licencia=L-18&filename=cap1")["rs"];
            Assert.Equal("agua", (string)cap1.Single()["texto"]);
            Assert.True((bool)Api("a=removeEpubMarcador&id=" + cap1[0]["Id"])["success"]);
            // Removing the same id a second time must report failure.
            Assert.False((bool)Api("a=removeEpubMarcador&id=" + cap1[0]["Id"])["success"]);
            Assert.Equal("puente", (string)Api("a=getAllEpubMarcador&licencia=L-18")["rs"].Single()["texto"]);
        }

        [Fact]
        public void Citations_ComeFromTheContainerAndFromTheService()
        {
            string licencia = BorrowedEpub();
            // getCitaciones answers a bare JSON array rather than the success wrapper, so it is
            // parsed with JArray.Parse.
            Assert.Equal("APA", (string)JArray.Parse(Get("/api/data?a=getCitaciones&licencia=" + licencia))[0]["estilo"]);
            Assert.Equal(2, (int)Api("a=getremoteCit&licencia=" + licencia)["totalrs"]);
        }

        [Fact]
        public void Translate_AnswersThroughTheService()
        {
            Login();
            // The text escapes the ampersand, the spaces and the plus sign, so all of them must
            // come back as literal characters.
            Assert.Equal("pan & vino + sal", (string)Api("a=translate&lang=en&text=pan%20%26%20vino%20%2B%20sal")["text"]);
        }

        [Fact]
        public void Define_AnswersHeldWordsAndRefusesUnknownOnes()
        {
            // SelectToken walks the nested definition shape down to the first definition.
            string definition = (string)Api("a=gdefnition&word=libro").SelectToken("results[0].lexicalEntries[0].entries[0].senses[0].definitions[0]");
            Assert.StartsWith("Conjunto de hojas", definition);
            Assert.False((bool)Api("a=gdefnition&word=zzz")["success"]);
        }

        [Fact]
        public void ReturnBook_TellsTheServiceAndRemovesItLocally()
        {
            string licencia = BorrowedEpub();
            // A reading position is saved first, so the test can check that returning the book
            // also drops it.
            Api("a=savePageLocal&licencia=" + licencia + "&page=4");
            Assert.True((bool)Api("a=removeItem&licencia=" + licencia)["success"]);
            Assert.False((bool)Api("a=checkbook&licencia=" + licencia)["success"]);
            Assert.False((bool)Api("a=getLastPage&licencia=" + licencia)["success"]);
            Assert.DoesNotContain(Api("a=listLicencia")["rs"], b => (string)b["licencia"] == licencia);
            Assert.DoesNotContain(Api("a=getremoteitems&prestamo=&perpetuidad=&vigente=&descargada=1")["rs"], l => (string)l["licencia"] == licencia);
        }
    }
}
