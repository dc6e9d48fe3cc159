using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace uSync.Publisher.Tests;

/// <summary>
///  The site run inside the test process (data in sites/test-inproc), so a test can call the
///  plug-in's services as the program joins them, where no route reaches them.
/// </summary>
public sealed class InProcessSite : WebApplicationFactory<Program>
{
    public static readonly string Folder = SitesFixture.DataFolder("test-inproc");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Each start wipes the folder, so no database or file left from an earlier run carries
        // into this one.
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        Directory.CreateDirectory(Path.Combine(Folder, "umbraco", "Data"));
        Directory.CreateDirectory(Path.Combine(Folder, "wwwroot"));
        File.Copy(Path.Combine(SitesFixture.Root, "site", "appsettings.json"), Path.Combine(Folder, "appsettings.json"));

        // The content root is Folder, so files a test writes there are the files this site sees.
        builder.UseContentRoot(Folder).UseWebRoot(Path.Combine(Folder, "wwwroot")).UseEnvironment("Development");
        builder.UseSetting("Umbraco:CMS:WebRouting:UmbracoApplicationUrl", "http://localhost/");
    }
}
