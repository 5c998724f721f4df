/*
 * Defines XML-serializable classes for a genre document and a SOAP client proxy for a listings web
 * service. In the document, Genres holds ProgramGenre entries, and each ProgramGenre holds Genre
 * class and relevance pairs. The add methods grow their arrays by one element per call. A caller
 * builds a document by calling AddProgramGenre, then AddGenreToProgramGenre with the index of the
 * entry just added. The proxy sends activate and download as RPC-style SOAP calls, each in a
 * blocking form and as a Begin/End asynchronous pair.
 */
using System;
using System.Diagnostics;
using System.Xml;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace IxteTix.DataDirect {
	#region DataSchema-0-class-definitions

	/// <remarks/>
	public class Member
	{
		[XmlElement("role")]
		public string role;
		
		[XmlElement("givenname")]
		public string givenname;
		
		[XmlElement("surname")]
		public string surname;
	}
	

	/// <remarks/>
	public class Genres
	{
		[XmlElement("programGenre")]
		
		public ProgramGenre[] programGenre;
		
		/// <summary>
		/// Index of the last entry added: set to 0 on the first add and raised by one on each later
		/// add, so it equals programGenre.Length - 1 while only AddProgramGenre grows the array. As
		/// a public field without XmlIgnore, XmlSerializer also writes it out.
		/// </summary>
		public int currentGenre;	
	
		/// <summary>
		/// Copies the old entries into an array one element longer and puts the new entry last;
		/// with two entries a call yields three, the new one at index 2, and currentGenre becomes
		/// 2.
		/// </summary>
		public void AddProgramGenre(string program)
		{
			if(programGenre == null)
			{
				currentGenre = 0;
				programGenre = new ProgramGenre[1];
				programGenre[0] = new ProgramGenre();
				programGenre[0].program = program;
			}
			else
			{
				ProgramGenre[] temp = new ProgramGenre[programGenre.Length];
				Array.Copy(programGenre,temp,programGenre.Length);
				programGenre = new ProgramGenre[programGenre.Length + 1];
				Array.Copy(temp,programGenre,temp.Length);
				programGenre[programGenre.Length - 1] = new ProgramGenre();
				programGenre[programGenre.Length - 1].program = program;
				currentGenre=currentGenre+1;
			}
		}
		/// <summary>
		/// genrenum indexes programGenre directly, so AddProgramGenre must have run first and
		/// genrenum must be below its length; currentGenre is the index of the newest entry.
		/// </summary>
		public void AddGenreToProgramGenre(int genrenum, string genreclass, string relevence)
		{
			programGenre[genrenum].AddGenre(genreclass, relevence);
		}
	}

	/// <remarks/>
	public class ProgramGenre
	{
		
		[XmlAttribute("program")]
		public string program;
		
		[XmlElement("genre")]
		public Genre[] genre;

		/// <summary>
		/// Grows genre the same way AddProgramGenre grows its array, appending one Genre per call.
		/// </summary>
		public void AddGenre(string genreclass, string relevence)
		{
			if(genre == null)
			{
				genre = new Genre[1];
				genre[0] = new Genre();
				genre[0].genreclass = genreclass;
				genre[0].relevence = relevence;
			}
			else
			{
				Genre[] temp = new Genre[genre.Length];
				Array.Copy(genre,temp,genre.Length);
				genre = new Genre[genre.Length + 1];
				Array.Copy(temp,genre,temp.Length);
				genre[genre.Length - 1] = new Genre();
				genre[genre.Length - 1].genreclass = genreclass;
				genre[genre.Length - 1].relevence = relevence;
			}
		}
	}

	/// <remarks/>
	public class Genre
	{
		[XmlElement("class")]
		public string genreclass;
		
		[XmlElement("relevance")]
		public string relevence;
	}

	#endregion DataSchema-0-class-definitions

[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Web.Services.WebServiceBindingAttribute(Name="xtvdBinding", Namespace="urn:TMSWebServices")]
public class xtvdWebService : System.Web.Services.Protocols.SoapHttpClientProtocol {
    
    /// <summary>
    /// Credentials use an empty domain; Url is fixed here and can be set again after construction.
    /// </summary>
    public xtvdWebService(string username, string password) {
        Credentials = new NetworkCredential(username, password, "");
        Url = "http://datadirect.webservices.zap2it.com/tvlistings/xtvdService";
    }

    [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:TMSWebServices:xtvdWebService#activate", RequestNamespace="urn:TMSWebServices", ResponseNamespace="")]
    public void activate(string deviceType, string activationKey) {
        object[] results = this.Invoke("activate", new object[] {
                    deviceType,
                    activationKey});
    }
    
    public System.IAsyncResult Beginactivate(string deviceType, string activationKey, System.AsyncCallback callback, object asyncState) {
        return this.BeginInvoke("activate", new object[] {
                    deviceType,
                    activationKey}, callback, asyncState);
    }
    
    /// <summary>
    /// Must get the IAsyncResult returned by Beginactivate; EndInvoke waits until that call
    /// completes.
    /// </summary>
    public void Endactivate(System.IAsyncResult asyncResult) {
        this.EndInvoke(asyncResult);
    }
    
    [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:TMSWebServices:xtvdWebService#download", RequestNamespace="urn:TMSWebServices", ResponseNamespace="")]
    public object download(string startTime, string endTime) {
        // The first value of the SOAP response is returned untyped; callers cast it to the type
        // they expect.
        object[] results = this.Invoke("download", new object[] {
                    startTime,
                    endTime});
        return ((object)(results[0]));
    }
    
    public System.IAsyncResult Begindownload(string startTime, string endTime, System.AsyncCallback callback, object asyncState) {
        return this.BeginInvoke("download", new object[] {
                    startTime,
                    endTime}, callback, asyncState);
    }
    
    public object Enddownload(System.IAsyncResult asyncResult) {
        object[] results = this.EndInvoke(asyncResult);
        return ((object)(results[0]));
    }
}
}
