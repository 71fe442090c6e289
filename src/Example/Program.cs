using System;
using System.IO;
using System.Web;
using System.Web.Hosting;

/// <summary>
/// Example: renders Example.aspx, which hosts both controls, and prints the page. It does
/// the web server's part: the web part's folder, src/, is the application's root.
/// </summary>
public class WebHost : MarshalByRefObject
{
    public string Render(string page)
    {
        StringWriter writer = new StringWriter();
        HttpRuntime.ProcessRequest(new SimpleWorkerRequest(page, "", writer));
        return writer.ToString();
    }

    static void Main()
    {
        string root = Path.GetDirectoryName(Path.GetDirectoryName(typeof(WebHost).Assembly.Location));
        WebHost host = (WebHost)ApplicationHost.CreateApplicationHost(typeof(WebHost), "/", root);
        Console.WriteLine(host.Render("Example.aspx"));
    }
}
