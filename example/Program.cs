// The start: a console program that plays the host application and serves SampleDataService until it is stopped.
using System;
using System.ComponentModel;
using System.Data.Services;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DataService;
using DevExpress.ExpressApp.Security;
using DevExpress.ExpressApp.Security.Strategy;
using DevExpress.Persistent.Base;
using DevExpress.Xpo;

namespace Example;

public class Contact(Session session) : XPObject(session) {
    public string Name { get; set; }
    [ImageEditor] public byte[] Photo { get; set; }
    /// <summary>
    /// SteelBlue is ARGB 0xFF4682B4, which ToArgb returns as the signed int -12156236, the value
    /// the tests expect for Ann's FavoriteColor.
    /// </summary>
    [ValueConverter(typeof(ColorToArgbConverter))] public Color FavoriteColor { get; set; }
    /// <summary>
    /// Takes the first character of each space-separated word, so "Ann Lee" gives "AL". Name must
    /// be non-null and must have no empty words, such as those that doubled spaces would make.
    /// </summary>
    public string Initials => string.Concat(Name.Split(' ').Select(word => word[0]));
    [Browsable(false)] public string SortName => Name.ToUpperInvariant();
}
[DisableInDataService]
public class ColorToArgbConverter : ValueConverter {
    public override object ConvertToStorageType(object value) => ((Color)value).ToArgb();
}
public class Document(Session session) : XPObject(session), IFileData {
    public string FileName { get; set; }
    public byte[] Content { get; set; }
}

public class SampleApplication : XafApplication {
    /// <summary>
    /// The static initializer builds this once, and every SampleApplication shares it because Setup
    /// hands each instance this same layer.
    /// </summary>
    static readonly IObjectLayer data = CreateData();
    static IObjectLayer CreateData() {
        SimpleObjectLayer data = new SimpleObjectLayer(typeof(Contact), typeof(Document));
        Session session = new Session(data);
        // The tests read Contact(1) as Ann Lee and Document(1) as the report below, so the
        // creation order here fixes those keys.
        new Contact(session) { Name = "Ann Lee", FavoriteColor = Color.SteelBlue, Photo = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGNwa9oCAAKOAX3Ic40cAAAAAElFTkSuQmCC") };
        new Contact(session) { Name = "Bob Stone", FavoriteColor = Color.Tomato };
        new Document(session) { FileName = "Q3 \"final\".txt", Content = Encoding.UTF8.GetBytes("Sales rose 4%.\nCosts fell 2%.\n") };
        return data;
    }
    public override void Setup() {
        ObjectLayer = data;
        // Sam's readable type, object, matches every type, while Guest's matches only Contact, so
        // Guest gets 403 on Document.
        Security = new SecurityStrategy(new SecuritySystemUser("Sam", "secret", typeof(object)), new SecuritySystemUser("Guest", "guest", typeof(Contact)));
    }
}
public class SampleDataService : XafDataService<SampleApplication> { }

public static class Program {
    public static void Start(string address) {
        // System.Web takes the application's virtual path from this AppDomain data entry, which is
        // unset outside ASP.NET hosting.
        AppDomain.CurrentDomain.SetData(".appVPath", "/");
        new DataServiceHost(typeof(SampleDataService), new[] { new Uri(address) }).Open();
    }
    static void Main(string[] args) {
        string address = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/";
        Start(address);
        Console.WriteLine(address);
        // Open does not block, so the main thread sleeps forever to keep the process and its host
        // alive.
        Thread.Sleep(Timeout.Infinite);
    }
}
