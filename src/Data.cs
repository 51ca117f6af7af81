/*
 * Serves the local HTTP endpoints used by the embedded browser. GetData chooses its work from the
 * query value a: it answers from the LiteDB-backed LocalData store, reads entries from a licence's
 * archive, or forwards a query string through Remote and returns its reply. Most remote actions
 * call Remote.GetRemoteUsrToken first and then read LocalData.userkey and LocalData.token into the
 * query, so those static fields are state that every forwarded call shares. Every route except /s/
 * does its work only when the DCReaderHeader header is present.
 */
using EmbedIO;
using EmbedIO.WebApi;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace VelroTo {
	using System.Speech.Synthesis;
	/// <summary>
	/// Class to search data from ajax, local or remote.
	/// </summary>
	public sealed class Data : WebApiController {
		#region Web API actions


		/// <summary>
		/// Gets the chapter.
		/// </summary>
		/// <returns>Returns JSON Object</returns>
		[EmbedIO.Routing.Route(EmbedIO.HttpVerbs.Get, "/data")]
		public async Task GetData() {
			//Necesario para saber en el navegador que el archivo se maneja con headers
			Response.ContentType = "application/json";
			// Every parameter comes from this query string, and an absent key yields null.
			// Concatenation turns that null into an empty value, and Convert.ToInt32 turns it into
			// 0.
			NameValueCollection e = HttpContext.Request.QueryString;
			// The value stays empty when the header is missing, the action is unknown or a case
			// never sets it, and the reply is then an empty body sent as JSON.
			string res = "";
			string action = e["a"];
			string ssource = "";
			// Only the header's presence is tested, not its value.
			if (HttpContext.Request.Headers["DCReaderHeader"] != null) {
				// Shared by the archive-reading cases, and each case closes or disposes it after
				// use.
				MemoryStream outStream;
				switch (action) {
					case "login":
						LocalData.CreateUserFolder();
						res = Remote.DoLogin(e["u"], e["p"], e["s"]);
						break;
					case "getremoteitems":
						// This call comes before the query is built because the concatenation
						// reads LocalData.userkey and LocalData.token at that moment.
						Remote.GetRemoteUsrToken();
						ssource = "?a=gUL&i=" + LocalData.userkey + "&p=" + e["prestamo"] + "&d=" + e["perpetuidad"] + "&v=" + e["vigente"] + "&o=" + e["descargada"] + "&t=" + LocalData.token;
						// The equipment id is sent as q only when a shelf key is present.
						if (e["shelf"] != null) {
							ssource = ssource + "&q=" + LocalData.equipmentid;
						}
						res = Remote.DoRemoteCall(ssource);
						break;
					case "validateCode":
						Remote.GetRemoteUsrToken();
						ssource = "?a=vCD&i=" + LocalData.userkey + "&c=" + e["codigo"] + "&t=" + LocalData.token;
						res = Remote.DoRemoteCall(ssource);
						break;
					case "getCode":
						Remote.GetRemoteUsrToken();
						ssource = "?a=cLC&i=" + LocalData.userkey + "&t=" + LocalData.token + "&ic=" + e["idpromoc"] + "&l=" + e["prestamo"] + "&p=" + e["perpetuidad"] + "&n=" + e["nprestamo"] + "&b=" + e["idlibro"];
						res = Remote.DoRemoteCall(ssource);
						break;
					case "getBiblioteca":
						Remote.GetRemoteUsrToken();
						ssource = "?a=gBU&i=" + LocalData.userkey + "&t=" + LocalData.token;
						res = Remote.DoRemoteCall(ssource);
						break;
					case "getBooksBiblioteca":
						Remote.GetRemoteUsrToken();
						// Only the search text is URL-encoded and ep is fixed at 0. For example,
						// page=2 and limit=20 end the query with &ep=0&p=2&l=20.
						ssource = "?a=gBBPDF&i=" + LocalData.userkey + "&t=" + LocalData.token + "&c=" + e["idcliente"] + "&o=" + System.Net.WebUtility.UrlEncode(e["bibliosearch"]) + "&ep=0&p=" + e["page"] + "&l=" + e["limit"]; 
						
						res = Remote.DoRemoteCall(ssource);
						break;
					case "getOffline":
						Remote.GetRemoteUsrToken();
						ssource = "?a=cLB&i=" + LocalData.userkey + "&t=" + LocalData.token + "&c=" + e["idcliente"] + "&n=" + e["ndias"] + "&b=" + e["idlibro"];
						res = Remote.DoRemoteCall(ssource);
						break;
					case "getLicencia":
						// Nothing is stored locally unless Remote.SaveLibroLocal returns true.
						if (Remote.SaveLibroLocal(e["licencia"], e["itemkey"])) {
							// A missing numeric field converts to 0 and a missing date to
							// DateTime.MinValue, while unparsable text throws before the LiteDB
							// insert. lastpage always starts at 1.
							LibroLocal lbl = new LibroLocal() {
								idlibro = Convert.ToInt64(e["idlibro"]),
								prestamo = Convert.ToInt32(e["prestamo"]),
								perpetuidad = Convert.ToInt32(e["perpetuidad"]),
								f_licencia = Convert.ToDateTime(e["f_licencia"]),
								licencia = e["licencia"],
								itemkey = e["itemkey"],
								titulo = e["titulo"],
								subtitulo = e["subtitulo"],
								autor = e["autor"],
								editorial = e["editorial"],
								isbn = e["isbn"],
								isbnebook = e["isbnebook"],
								edicion = e["edicion"],
								anio = e["anio"],
								descripcion = e["descripcion"],
								epub = Convert.ToInt32(e["epub"]),
								f_vencimiento = Convert.ToDateTime(e["f_vencimiento"]),
								lastpage = 1,
								textenabled = Convert.ToInt32(e["textenabled"]),
								audioenabled = Convert.ToInt32(e["audioenabled"]),
								idioma = e["idioma"],
								citacion = Convert.ToInt32(e["citacion"]),
								p_copia = Convert.ToInt32(e["p_copia"]),
								p_impresion = Convert.ToInt32(e["p_impresion"])
							};
							// Any earlier row with this licencia is deleted before the insert, so
							// saving a licence again replaces its record.
							LocalData.SaveLibroLocal(lbl);
							res = "{\"success\":true}";
						} else {
							res = "{\"success\":false}";
						}
						break;
					case "removelocal":
						LocalData.RemoveUserLocal();
						res = "{\"success\":true}";
						break;
					case "listLicencia":
						res = LocalData.GetLocalBooks();
						break;
					case "getCitaciones":
						// Citations are the dcc entry inside the licence's .dcmf archive, and null
						// covers both a missing archive and a missing entry.
						outStream = LocalData.GetBookFile(e["licencia"], "dcc");
						if (outStream == null) {
							res = "{\"success\":false}";
							break;
						}
						StreamReader reader = new StreamReader(outStream);
						res = reader.ReadToEnd();
						reader.Close();
						outStream.Close();
						break;
					case "translate":
						Remote.GetRemoteUsrToken();
						// The text is URL-encoded, but lang is sent as given.
						ssource = "?a=tTt&i=" + LocalData.userkey + "&t=" + LocalData.token + "&l=" + e["lang"] + "&x=" + System.Net.WebUtility.UrlEncode(e["text"]);
						res = Remote.DoRemoteCall(ssource);
						break;
					case "savePageLocal":
						// Each save inserts a new row, and GetLastPage returns the licence's row
						// with the highest _id, so the latest save wins.
						LicenciaPage page = new LicenciaPage() {
							licencia = e["licencia"],
							pageview = Convert.ToInt32(e["page"]),
							dateview = System.DateTime.Now.ToUniversalTime()
						};
						LocalData.SavePageLocal(page);
						res = "{\"success\":true}";
						break;
					case "saveViewLocal":
						LicenciaChapterView chapterView = new LicenciaChapterView() {
							licencia = e["licencia"],
							filename = e["filename"]
						};
						// Chapter views accumulate the same way, and GetLastView picks the newest
						// one by _id.
						LocalData.SaveEpubViewLocal(chapterView);
						res = "{\"success\":true}";
						break;
					case "saveMarcador":
						LicenciaMarcador Marker = new LicenciaMarcador() {
							licencia = e["licencia"],
							page = Convert.ToInt32(e["page"]),
							datemarcador = System.DateTime.Now.ToUniversalTime(),
							texto = e["texto"],
							etiqueta = e["etiqueta"]
						};
						// The bookmark is stored locally before the remote call, so it is kept
						// even if that call fails.
						LocalData.SaveMarcadorLocal(Marker);

						Remote.GetRemoteUsrToken();
						// The remote copy receives DateTime.Now through Remote.DtToStringDb, while
						// the local record holds UTC. The text and label are URL-encoded, and d is
						// fixed at 0.
						ssource = "?a=uLMarc&l=" + e["licencia"] + "&p=" + e["page"] + "&dt=" + Remote.DtToStringDb(System.DateTime.Now) + "&txt=" + System.Net.WebUtility.UrlEncode(e["texto"]) + "&et=" + System.Net.WebUtility.UrlEncode(e["etiqueta"]) + "&d=0&u=" + LocalData.userkey + "&t=" + LocalData.token;
						res = Remote.DoRemoteCall(ssource);
						// The remote reply is overwritten, so the caller sees success whenever no
						// exception was thrown.
						res = "{\"success\":true}";
						break;
					case "saveEpubMarcador":
						LicenciaEpubMarcador EpubMarker = new LicenciaEpubMarcador() {
							licencia = e["licencia"],
							filename = e["filename"],
							datemarcador = System.DateTime.Now.ToUniversalTime(),
							texto = e["texto"],
							etiqueta = e["etiqueta"]
						};
						// Epub bookmarks, unlike page bookmarks, are stored only locally.
						LocalData.SaveMarcadorEpubLocal(EpubMarker);
						res = "{\"success\":true}";
						break;
					case "getLastPage":
						res = LocalData.GetLastPage(e["licencia"]);
						break;
					case "getLastView":
						res = LocalData.GetLastView(e["licencia"]);
						break;
					case "getPageMarcador":
						res = LocalData.GetMarcadorPage(e["licencia"], e["page"]);
						break;
					case "getAllMarcador":
						res = LocalData.GetAllBookMarcador(e["licencia"]);
						break;
					case "removeMarcador":
						// A missing id converts to 0, and the reply is a not-found failure when no
						// row has that id.
						res = LocalData.RemoveMarcador(Convert.ToInt32(e["id"]));
						break;
					case "getEpubMarcador":
						res = LocalData.GetEpubMarcador(e["licencia"], e["filename"]);
						break;
					case "getAllEpubMarcador":
						res = LocalData.GetAllEpubMarcador(e["licencia"]);
						break;
					case "removeEpubMarcador":
						res = LocalData.RemoveEpubMarcador(Convert.ToInt32(e["id"]));
						break;
					case "removeItem":
						Remote.GetRemoteUsrToken();
						// The remote delete runs first, but its reply is then replaced by the
						// local result.
						ssource = "?a=dL&e=" + LocalData.equipmentid + "&l=" + e["licencia"] + "&i=" + LocalData.userkey + "&t=" + LocalData.token;
						res = Remote.DoRemoteCall(ssource);
						// Clears the licence from all five collections and deletes its .dcmf
						// archive and cover .png.
						res = LocalData.RemoveItem(e["licencia"]);
						break;
					case "usrdata":
						// When not logged in, the user fields are loaded from the stored record
						// first. The reply carries username, userkey and nombre, but not pass.
						res = LocalData.GetUsrData();
						break;
					case "uusrdata":
						Remote.GetRemoteUsrToken();
						// The user key travels as u here, not as i. The name and both passwords
						// are URL-encoded.
						ssource = "?a=uUS&u=" + LocalData.userkey + "&t=" + LocalData.token + "&n=" + System.Net.WebUtility.UrlEncode(e["nombre"]) + "&p=" + System.Net.WebUtility.UrlEncode(e["password"]) + "&x=" + System.Net.WebUtility.UrlEncode(e["npassword"]);
						res = Remote.DoRemoteCall(ssource);
						break;
					case "gdefnition":
						res = Remote.DoOXFORD_Definition(e["word"]);
						break;
					case "checkbook":
						// Only the presence of the dci entry matters, so the stream is disposed
						// without being read.
						outStream = LocalData.GetBookFile(e["licencia"], "dci");
						if (outStream != null) {
							res = "{\"success\":true}";
							outStream.Dispose();
						} else {
							res = "{\"success\":false}";
						}
						break;
					case "getremoteCit":
						Remote.GetRemoteUsrToken();
						ssource = "?a=gLCit&l=" + e["licencia"] + "&u=" + LocalData.userkey + "&t=" + LocalData.token;
						res = Remote.DoRemoteCall(ssource);
						break;
					case "syncMarc":
						// res is left empty here, so the reply has an empty body.
						Remote.UpdateLocalMarcadores(e["licencia"]);
						break;
					case "getToken":
						Remote.GetRemoteUsrToken();
						res = "{\"t\":\"" + LocalData.token + "\", \"u\":\"" + LocalData.userkey + "\"}";
						break;
					case "getEpubIndex":
						res = EpubContent.GetContentTable(e["licencia"]);
						break;
					default:
						break;
				}
			}
			//Enviar string o html
			await HttpContext.SendStringAsync(res, "application/json",Encoding.UTF8);
		}

		/// <summary>
		/// Gets the remote content of a portada(cover).
		/// </summary>
		/// <param name="itemkey">itemkey of portada</param>
		[EmbedIO.Routing.Route(EmbedIO.HttpVerbs.Get, "/rp/{itemkey}")]
		public async Task GetRemotePortada(string itemkey) {
			if (HttpContext.Request.Headers["DCReaderHeader"] != null) {
				// The remote binary stream is copied straight into the response, and no content
				// type is set.
				Stream inputStream = Remote.DoRemoteCallBin("?a=gBP&i=" + LocalData.userkey + "&b=" + itemkey + "&t=" + LocalData.token);

				using (var output = HttpContext.OpenResponseStream()) {
					await inputStream.CopyToAsync(output);
				}
			}
		}

		/// <summary>
		/// Gets the remote logo of a library.
		/// </summary>
		/// <param name="logofile">Logofile name</param>
		[EmbedIO.Routing.Route(EmbedIO.HttpVerbs.Get, "/rl/{logofile}")]
		public async Task GetRemoteBiblioLogo(string logofile) {
			if (HttpContext.Request.Headers["DCReaderHeader"] != null) {
				// Unlike the cover request, this query carries no user key or token.
				Stream inputStream = Remote.DoRemoteCallBin("?a=gBL&l=" + logofile);

				using (var output = HttpContext.OpenResponseStream()) {
					await inputStream.CopyToAsync(output);
				}
			}
		}

		/// <summary>
		/// Gets the local content of portada(cover).
		/// </summary>
		/// <param name="licencia">licencia of portada</param>
		[EmbedIO.Routing.Route(EmbedIO.HttpVerbs.Get, "/lp/{licencia}")]
		public async Task GetLocalPortada(string licencia) {
			if (HttpContext.Request.Headers["DCReaderHeader"] != null) {
				// This is the same licencia.png that LocalData.RemoveItem deletes, and
				// FileMode.Open throws if the file is absent.
				string fullFilePath = LocalData.AppdirPortadas + "\\" + licencia + ".png";
				using (FileStream farchivo = new FileStream(fullFilePath, FileMode.Open))
				using (var output = HttpContext.OpenResponseStream()) {
					await farchivo.CopyToAsync(output);
				}
			}
		}


		/// <summary>
		/// Gets the local content of file of an eebook.
		/// </summary>
		/// <param name="licencia">The licencia.</param>
		[EmbedIO.Routing.Route(EmbedIO.HttpVerbs.Get, "/f/{licencia}")]
		public async Task GetContentFile(string licencia) {
			if (HttpContext.Request.Headers["DCReaderHeader"] != null) {
				// The dcf entry is read fully into memory first, so a missing archive or entry can
				// still produce a 404 before any body is written.
				MemoryStream outStream = LocalData.GetBookFile(licencia, "dcf");
				if (outStream == null) {
					Response.StatusCode = 404;
					return;
				}

				using (var output = HttpContext.OpenResponseStream()) {
					await outStream.CopyToAsync(output);
				}
				outStream.Close();
			}
		}

		/// <summary>
		/// Gets the speech mp3.
		/// </summary>
		/// <param name="text">text to convert to speech</param>
		[EmbedIO.Routing.Route(EmbedIO.HttpVerbs.Get, "/s/{text}")]
		public async Task GetSpeech(string text) {
			// There is no header check here, and the path segment is the text that gets spoken.
			SpeechSynthesizer synthesizer = new SpeechSynthesizer();

			MemoryStream stream = new MemoryStream();
			System.Media.SoundPlayer _soundPlayer = new System.Media.SoundPlayer();
			// The synthesizer writes WAV into memory, so the whole clip exists before the response
			// starts.
			synthesizer.SetOutputToWaveStream(stream);

			synthesizer.Speak(text);
			// The stream is rewound because Speak leaves the position at the end, and copying from
			// there would send nothing.
			stream.Position = 0;
			_soundPlayer.Stream = stream;

			synthesizer.SetOutputToNull();
			synthesizer.Dispose();
			//Para poder retornar el stream
			Response.ContentType = "audio/*";
			// The exact length can be declared up front only because the clip was synthesized
			// fully into memory.
			Response.ContentLength64 = stream.Length;
			using (var output = HttpContext.OpenResponseStream()) {
				await stream.CopyToAsync(output);
			}
			_soundPlayer.Dispose();
		}
		#endregion

	}
}
