using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using LiteDB;
using Newtonsoft.Json;

namespace VelroTo {
	/// <summary>
	/// LibroLocal class, to manage local database book.
	/// </summary>
	public class LibroLocal {
		/// <summary>
		/// Gets or sets the identifier.
		/// </summary>
		/// <value>
		/// The identifier.
		/// </value>
		public int Id { get; set; } //id autoincrementable

		/// <summary>
		/// Gets or sets the idlibro.
		/// </summary>
		/// <value>
		/// The idlibro.
		/// </value>
		public long idlibro { get; set; }
		/// <summary>
		/// Gets or sets the prestamo.
		/// </summary>
		/// <value>
		/// The prestamo.
		/// </value>
		public int prestamo { get; set; }
		/// <summary>
		/// Gets or sets the perpetuidad.
		/// </summary>
		/// <value>
		/// The perpetuidad.
		/// </value>
		public int perpetuidad { get; set; }
		/// <summary>
		/// Gets or sets the f licencia.
		/// </summary>
		/// <value>
		/// The f licencia.
		/// </value>
		public System.DateTime f_licencia { get; set; }
		/// <summary>
		/// Gets or sets the licencia.
		/// </summary>
		/// <value>
		/// The licencia.
		/// </value>
		public string licencia { get; set; }
		/// <summary>
		/// Gets or sets the itemkey.
		/// </summary>
		/// <value>
		/// The itemkey.
		/// </value>
		public string itemkey { get; set; }
		/// <summary>
		/// Gets or sets the titulo.
		/// </summary>
		/// <value>
		/// The titulo.
		/// </value>
		public string titulo { get; set; }
		/// <summary>
		/// Gets or sets the subtitulo.
		/// </summary>
		/// <value>
		/// The subtitulo.
		/// </value>
		public string subtitulo { get; set; }
		/// <summary>
		/// Gets or sets the autor.
		/// </summary>
		/// <value>
		/// The autor.
		/// </value>
		public string autor { get; set; }
		/// <summary>
		/// Gets or sets the editorial.
		/// </summary>
		/// <value>
		/// The editorial.
		/// </value>
		public string editorial { get; set; }
		/// <summary>
		/// Gets or sets the isbn.
		/// </summary>
		/// <value>
		/// The isbn.
		/// </value>
		public string isbn { get; set; }
		/// <summary>
		/// Gets or sets the isbnebook.
		/// </summary>
		/// <value>
		/// The isbnebook.
		/// </value>
		public string isbnebook { get; set; }
		/// <summary>
		/// Gets or sets the edicion.
		/// </summary>
		/// <value>
		/// The edicion.
		/// </value>
		public string edicion { get; set; }
		/// <summary>
		/// Gets or sets the anio.
		/// </summary>
		/// <value>
		/// The anio.
		/// </value>
		public string anio { get; set; }
		/// <summary>
		/// Gets or sets the descripcion.
		/// </summary>
		/// <value>
		/// The descripcion.
		/// </value>
		public string descripcion { get; set; }
		/// <summary>
		/// Gets or sets the epub.
		/// </summary>
		/// <value>
		/// The epub.
		/// </value>
		public int epub { get; set; }
		/// <summary>
		/// Gets or sets the textenabled.
		/// </summary>
		/// <value>
		/// The textenabled.
		/// </value>
		public int textenabled { get; set; }
		/// <summary>
		/// Gets or sets the audioenabled.
		/// </summary>
		/// <value>
		/// The audioenabled.
		/// </value>
		public int audioenabled { get; set; }
		/// <summary>
		/// Gets or sets the idioma.
		/// </summary>
		/// <value>
		/// The idioma.
		/// </value>
		public string idioma { get; set; }
		/// <summary>
		/// Gets or sets the citacion.
		/// </summary>
		/// <value>
		/// The citacion.
		/// </value>
		public int citacion { get; set; }
		/// <summary>
		/// Gets or sets the f vencimiento.
		/// </summary>
		/// <value>
		/// The f vencimiento.
		/// </value>
		public System.DateTime f_vencimiento { get; set; }
		/// <summary>
		/// Gets or sets the lastpage.
		/// </summary>
		/// <value>
		/// The lastpage.
		/// </value>
		public int lastpage { get; set; }
		/// <summary>
		/// Gets or sets the p copia.
		/// </summary>
		/// <value>
		/// The p copia.
		/// </value>
		public int p_copia { get; set; }
		/// <summary>
		/// Gets or sets the p impresion.
		/// </summary>
		/// <value>
		/// The p impresion.
		/// </value>
		public int p_impresion { get; set; }
	}

	/// <summary>
	/// LicenciaPage class to manage lastview book page.
	/// </summary>
	public class LicenciaPage {
		/// <summary>
		/// Gets or sets the identifier.
		/// </summary>
		/// <value>
		/// The identifier.
		/// </value>
		public int Id { get; set; } //id autoincrementable

		/// <summary>
		/// Gets or sets the licencia.
		/// </summary>
		/// <value>
		/// The licencia.
		/// </value>
		public string licencia { get; set; }
		/// <summary>
		/// Gets or sets the pageview.
		/// </summary>
		/// <value>
		/// The pageview.
		/// </value>
		public int pageview { get; set; }
		/// <summary>
		/// Gets or sets the dateview.
		/// </summary>
		/// <value>
		/// The dateview.
		/// </value>
		public System.DateTime dateview { get; set; }
	}

	/// <summary>
	/// LicenciaMarcador class to manage pdf bookmark
	/// </summary>
	public class LicenciaMarcador {
		/// <summary>
		/// Gets or sets the identifier.
		/// </summary>
		/// <value>
		/// The identifier.
		/// </value>
		public int Id { get; set; } //id autoincrementable
		/// <summary>
		/// Gets or sets the licencia.
		/// </summary>
		/// <value>
		/// The licencia.
		/// </value>
		public string licencia { get; set; }
		/// <summary>
		/// Gets or sets the page.
		/// </summary>
		/// <value>
		/// The page.
		/// </value>
		public int page { get; set; }
		/// <summary>
		/// Gets or sets the datemarcador.
		/// </summary>
		/// <value>
		/// The datemarcador.
		/// </value>
		public System.DateTime datemarcador { get; set; }
		/// <summary>
		/// Gets or sets the texto.
		/// </summary>
		/// <value>
		/// The texto.
		/// </value>
		public string texto { get; set; }
		/// <summary>
		/// Gets or sets the etiqueta.
		/// </summary>
		/// <value>
		/// The etiqueta.
		/// </value>
		public string etiqueta { get; set; }
	}

	/// <summary>
	/// LicenciaCitacion class to manage citation
	/// </summary>
	public class LicenciaCitacion {
		/// <summary>
		/// Gets or sets the identifier.
		/// </summary>
		/// <value>
		/// The identifier.
		/// </value>
		public int Id { get; set; } //id autoincrementable
		/// <summary>
		/// Gets or sets the licencia.
		/// </summary>
		/// <value>
		/// The licencia.
		/// </value>
		public string licencia { get; set; }
		/// <summary>
		/// Gets or sets the estilo.
		/// </summary>
		/// <value>
		/// The estilo.
		/// </value>
		public string estilo { get; set; }
		/// <summary>
		/// Gets or sets the formato.
		/// </summary>
		/// <value>
		/// The formato.
		/// </value>
		public string formato { get; set; }
	}

	/// <summary>
	/// Chapter to manage each epub chapter files created for epub files
	/// </summary>
	public class Chapter {
		public int orderid { get; set; }
		public string title { get; set; }
		public string filename { get; set; }
	}

	/// <summary>
	/// LicenciaChapterView class to manage lastview chapter
	/// </summary>
	public class LicenciaChapterView {
		/// <summary>
		/// Gets or sets the identifier.
		/// </summary>
		/// <value>
		/// The identifier.
		/// </value>
		public int Id { get; set; } //id autoincrementable

		/// <summary>
		/// Gets or sets the licencia.
		/// </summary>
		/// <value>
		/// The licencia.
		/// </value>
		public string licencia { get; set; }
		/// <summary>
		/// Gets or sets the filename.
		/// </summary>
		/// <value>
		/// The filename.
		/// </value>
		public string filename { get; set; }
	}

	/// <summary>
	/// LicenciaEpubMarcador to manage epub bookmark.
	/// </summary>
	public class LicenciaEpubMarcador {
		/// <summary>
		/// Gets or sets the identifier.
		/// </summary>
		/// <value>
		/// The identifier.
		/// </value>
		public int Id { get; set; } //id autoincrementable
		/// <summary>
		/// Gets or sets the licencia.
		/// </summary>
		/// <value>
		/// The licencia.
		/// </value>
		public string licencia { get; set; }
		/// <summary>
		/// Gets or sets the filename.
		/// </summary>
		/// <value>
		/// The filename.
		/// </value>
		public string filename { get; set; }
		/// <summary>
		/// Gets or sets the datemarcador.
		/// </summary>
		/// <value>
		/// The datemarcador.
		/// </value>
		public System.DateTime datemarcador { get; set; }
		/// <summary>
		/// Gets or sets the texto.
		/// </summary>
		/// <value>
		/// The texto.
		/// </value>
		public string texto { get; set; }
		/// <summary>
		/// Gets or sets the etiqueta.
		/// </summary>
		/// <value>
		/// The etiqueta.
		/// </value>
		public string etiqueta { get; set; }
	}

	/// <summary>
	/// LocalData class, the local store: the user, the books and what is read of them, kept in LiteDB.
	/// </summary>
	public static class LocalData {
		public static bool bindApp;
		/// <summary>
		/// The browser handler matches requests against this prefix, so the local server has to
		/// listen on this same address and port.
		/// </summary>
		public static string baseLocalURL = "http://localhost:8820/";
		public static string AppdirPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelroTo");
		public static string AppdirPortadas = Path.Combine(AppdirPath, "portadas");
		/// <summary>
		/// Connection=shared lets the short-lived LiteDatabase instances opened by each helper
		/// share the one file.
		/// </summary>
		public static string LocalDb = "Filename=" + Path.Combine(AppdirPath, "VelroTo.db") + ";Connection=shared";
		public static string userkey;
		public static string token;
		public static string pass;
		public static string nombre;
		public static string username;
		public static string equipmentid;
		public static bool logged;
		public static DateTime lastTokenDate;

		const string Ok = "{\"success\":true}";

		static LocalData() {
			// LiteDB maps a class on its first use; mapping the records here, before requests run at the
			// same time, keeps two first inserts from racing into an ObjectId _id.
			BsonMapper.Global.Entity<LibroLocal>();
			BsonMapper.Global.Entity<LicenciaPage>();
			BsonMapper.Global.Entity<LicenciaChapterView>();
			BsonMapper.Global.Entity<LicenciaMarcador>();
			BsonMapper.Global.Entity<LicenciaEpubMarcador>();
		}

		/// <summary>
		/// Error reply: Fail("not found") gives {"success":false,"reason":"not found"}.
		/// </summary>
		static string Fail(string reason) {
			return JsonConvert.SerializeObject(new { success = false, reason });
		}

		/// <summary>
		/// Single-result reply, shaped as {"success":true,"rs":{...}}.
		/// </summary>
		static string Rs(object rs) {
			return JsonConvert.SerializeObject(new { success = true, rs });
		}

		/// <summary>
		/// List reply: two records give {"success":true,"totalrs":2,"rs":[...]}; an empty list
		/// gives totalrs 0 and an empty array.
		/// </summary>
		static string List<T>(List<T> rs) {
			return JsonConvert.SerializeObject(new { success = true, totalrs = rs.Count, rs });
		}

		/// <summary>
		/// The folders are created first because the database file lives in AppdirPath. Each call
		/// opens a new instance, which the caller must dispose.
		/// </summary>
		static LiteDatabase Db() {
			CreateUserFolder();
			return new LiteDatabase(LocalDb);
		}

		/// <summary>
		/// New records have Id 0, so Insert assigns the next number in the collection and sets it
		/// on the record.
		/// </summary>
		static void Save<T>(string collection, T record) {
			using (var db = Db()) {
				db.GetCollection<T>(collection).Insert(record);
			}
		}

		static string Find<T>(string collection, BsonExpression predicate) {
			using (var db = Db()) {
				return List(db.GetCollection<T>(collection).Find(predicate).ToList());
			}
		}

		/// <summary>
		/// Newest record for the licencia by _id, which grows with each insert, so it is the most
		/// recently saved one, not the highest page. Fail("not found") when there is none.
		/// </summary>
		static string Last<T>(string collection, string licencia) {
			using (var db = Db()) {
				T last = db.GetCollection<T>(collection).Query().Where(Query.EQ("licencia", licencia)).OrderByDescending("_id").FirstOrDefault();
				return last == null ? Fail("not found") : Rs(last);
			}
		}

		/// <summary>
		/// Deletes by the numeric _id seen by the client in the list replies; an unknown id returns
		/// Fail("not found").
		/// </summary>
		static string Remove(string collection, int id) {
			using (var db = Db()) {
				return db.GetCollection(collection).Delete(id) ? Ok : Fail("not found");
			}
		}

		public static string GetLocalAssemblyPath() {
			return Path.GetDirectoryName(typeof(LocalData).Assembly.Location);
		}

		/// <summary>
		/// CreateDirectory does nothing for a folder that already exists, so this runs before every
		/// database open.
		/// </summary>
		public static void CreateUserFolder() {
			Directory.CreateDirectory(AppdirPath);
			Directory.CreateDirectory(AppdirPortadas);
		}

		/// <summary>
		/// Uppercase hex MD5 of the machine name: 16 bytes print as "AB-CD-..." and lose the
		/// dashes, giving 32 characters. The same machine name always gives the same id.
		/// </summary>
		public static string GetProcId() {
			using (var md5 = MD5.Create()) {
				return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName))).Replace("-", "");
			}
		}

		/// <summary>
		/// Only one user is kept, as earlier rows are deleted first. The password is stored only
		/// when save is "1"; otherwise the field holds null.
		/// </summary>
		public static void WriteUserLocal(string username, string userkey, string nombre, string pass, string save) {
			using (var db = Db()) {
				var col = db.GetCollection("usuario");
				col.DeleteAll();
				col.Insert(new BsonDocument { ["username"] = username, ["userkey"] = userkey, ["nombre"] = nombre, ["pass"] = save == "1" ? pass : null });
			}
		}

		/// <summary>
		/// The in-memory fields are loaded from the store only while logged is false; this method
		/// never sets logged. The password is loaded but left out of the reply.
		/// </summary>
		public static string GetUsrData() {
			if (!logged) {
				using (var db = Db()) {
					var user = db.GetCollection("usuario").FindAll().FirstOrDefault();
					if (user == null) {
						return Fail("no user");
					}
					username = user["username"].AsString;
					userkey = user["userkey"].AsString;
					nombre = user["nombre"].AsString;
					pass = user["pass"].AsString;
					equipmentid = GetProcId();
				}
			}
			return Rs(new { username, userkey, nombre });
		}

		public static void RemoveUserLocal() {
			using (var db = Db()) {
				db.GetCollection("usuario").DeleteAll();
			}
			// In-memory copies are cleared too; equipmentid and lastTokenDate keep their values.
			userkey = token = pass = nombre = username = null;
			logged = false;
		}

		/// <summary>
		/// Delete then insert keeps at most one record per licencia; the new record gets a new Id.
		/// </summary>
		public static void SaveLibroLocal(LibroLocal libro) {
			using (var db = Db()) {
				var col = db.GetCollection<LibroLocal>("libros");
				col.DeleteMany(Query.EQ("licencia", libro.licencia));
				col.Insert(libro);
			}
		}

		public static string GetLocalBooks() {
			using (var db = Db()) {
				return List(db.GetCollection<LibroLocal>("libros").FindAll().ToList());
			}
		}

		/// <summary>
		/// Removes every record keyed by this licencia and its two files. Db() has just created
		/// both folders and File.Delete ignores a file that does not exist, so this always returns
		/// Ok.
		/// </summary>
		public static string RemoveItem(string licencia) {
			using (var db = Db()) {
				foreach (var collection in new[] { "libros", "licenciapages", "licenciaviews", "licenciamarcadores", "licenciaepubmarcadores" }) {
					db.GetCollection(collection).DeleteMany(Query.EQ("licencia", licencia));
				}
			}
			File.Delete(Path.Combine(AppdirPath, licencia + ".dcmf"));
			File.Delete(Path.Combine(AppdirPortadas, licencia + ".png"));
			return Ok;
		}

		/// <summary>
		/// A book is the archive &lt;licencia&gt;.dcmf holding entries named
		/// &lt;licencia&gt;.&lt;ext&gt;: licencia "L1" with ext "dcf" reads entry "L1.dcf" from
		/// "L1.dcmf". The entry is copied into memory so the archive can close; null when the file
		/// or entry is missing. The caller owns the stream.
		/// </summary>
		public static MemoryStream GetBookFile(string licencia, string ext) {
			string file = Path.Combine(AppdirPath, licencia + ".dcmf");
			if (!File.Exists(file)) {
				return null;
			}
			using (var zip = new ZipArchive(File.OpenRead(file))) {
				var entry = zip.GetEntry(licencia + "." + ext);
				if (entry == null) {
					return null;
				}
				var stream = new MemoryStream();
				using (var content = entry.Open()) {
					content.CopyTo(stream);
				}
				stream.Position = 0;
				return stream;
			}
		}

		/// <summary>
		/// The archive has to exist and doc has to name an entry in it. GetOPS reads the stream
		/// first, so it is rewound before being opened as a zip.
		/// </summary>
		public static MemoryStream GetEpubContentFile(string licencia, string ext, string doc) {
			MemoryStream book = GetBookFile(licencia, ext);
			string ops = EpubContent.GetOPS(book);
			var stream = new MemoryStream();
			book.Position = 0;
			using (var zip = new ZipArchive(book))
			using (var content = zip.GetEntry(doc).Open()) {
				content.CopyTo(stream);
			}
			stream.Position = 0;
			// Zip entry paths use forward slashes: "OEBPS/Text/ch1.xhtml" yields "OEBPS\Text" from
			// GetDirectoryName on Windows, turned back into "OEBPS/Text".
			string fileDirectory = Path.GetDirectoryName(doc).Replace('\\', '/');
			if (EpubContent.IsHtml(doc)) {
				return EpubContent.ProcessHTML(stream, licencia, ops, fileDirectory);
			}
			if (EpubContent.IsCss(doc)) {
				return EpubContent.ProcessCss(stream, licencia, ops, fileDirectory);
			}
			return stream;
		}

		/// <summary>
		/// Page and view saves append a record each time and Last reads the newest, so older rows
		/// stay as history.
		/// </summary>
		public static void SavePageLocal(LicenciaPage page) {
			Save("licenciapages", page);
		}

		public static string GetLastPage(string licencia) {
			return Last<LicenciaPage>("licenciapages", licencia);
		}

		public static void SaveEpubViewLocal(LicenciaChapterView view) {
			Save("licenciaviews", view);
		}

		public static string GetLastView(string licencia) {
			return Last<LicenciaChapterView>("licenciaviews", licencia);
		}

		public static void SaveMarcadorLocal(LicenciaMarcador marcador) {
			Save("licenciamarcadores", marcador);
		}

		public static string GetMarcadorPage(string licencia, string page) {
			// A missing page converts to 0 and matches only records with page 0; non-numeric text
			// throws.
			return Find<LicenciaMarcador>("licenciamarcadores", Query.And(Query.EQ("licencia", licencia), Query.EQ("page", Convert.ToInt32(page))));
		}

		public static string GetAllBookMarcador(string licencia) {
			return Find<LicenciaMarcador>("licenciamarcadores", Query.EQ("licencia", licencia));
		}

		public static string RemoveMarcador(int id) {
			return Remove("licenciamarcadores", id);
		}

		public static void SaveMarcadorEpubLocal(LicenciaEpubMarcador marcador) {
			Save("licenciaepubmarcadores", marcador);
		}

		public static string GetEpubMarcador(string licencia, string filename) {
			return Find<LicenciaEpubMarcador>("licenciaepubmarcadores", Query.And(Query.EQ("licencia", licencia), Query.EQ("filename", filename)));
		}

		public static string GetAllEpubMarcador(string licencia) {
			return Find<LicenciaEpubMarcador>("licenciaepubmarcadores", Query.EQ("licencia", licencia));
		}

		public static string RemoveEpubMarcador(int id) {
			return Remove("licenciaepubmarcadores", id);
		}
	}
}
