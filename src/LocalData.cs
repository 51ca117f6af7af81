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
		public int Id { get; set; } //id autinreable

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
		public int Id { get; set; } //id autinreable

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
		public int Id { get; set; } //id autinreable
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
		public int Id { get; set; } //id autinreable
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
		public int Id { get; set; } //id autinreable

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
		public int Id { get; set; } //id autinreable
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
}
