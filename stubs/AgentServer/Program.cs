// Stand-in for the key-management server, which commands agents and can't be had here. It answers the agent
// servlet from the files in a data folder, appends every request to requests.log there, and checks no user,
// org key or token. Arguments: the port on localhost, and the data folder. Its certificate, localhost.crt and
// .key, lies beside it.
using System.Security.Cryptography.X509Certificates;

string DataFile(string name) => Path.Combine(args[1], name);
string Beside(string name) => Path.Combine(AppContext.BaseDirectory, name);

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(int.Parse(args[0]), listen =>
    listen.UseHttps(X509Certificate2.CreateFromPemFile(Beside("localhost.crt"), Beside("localhost.key")))));
var app = builder.Build();

app.MapPost("/servlet/AgentServlet", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string Field(string key) => form[key].ToString();
    File.AppendAllText(DataFile("requests.log"),
        string.Join("\t", form.Where(f => f.Key != "authToken").Select(f => f.Key + "=" + f.Value)) + "\n");

    string type = Field("RequestType");
    string file = type switch
    {
        "fetchKeyStore" => Field("reqId"),
        "AGENT_MSSTORE_DEPLOY_KEYSTORE" => Field("certId") + ".pfx",
        "AGENT_MSSTORE_DEPLOY_X509" => Field("certId") + ".cer",
        "AGENT_WINDOWS_DEPLOY_X509" => Field("certId") + "." + Field("certFileType"),
        "AGENT_WINDOWS_DEPLOY_KEYSTORE" => Field("certId") + "." + Field("keyFileType"),
        _ => null
    };
    if (file != null)
        return Results.Bytes(File.Exists(DataFile(file)) ? File.ReadAllBytes(DataFile(file)) : []);

    // JOBID.binding: bindId, username, site name, certId, host name, binding information, restart flag,
    // SNI flag and the password of CERTID.pfx, tab-separated; a job without one is only audited
    string binding = DataFile(Field("jobId") + ".binding");
    if (type == "AGENT_DEPLOY_IISBINDING_AUDIT" && File.Exists(binding))
    {
        string[] b = File.ReadAllText(binding).Trim().Split('\t');
        string thumbprint = X509CertificateLoader.LoadPkcs12FromFile(DataFile(b[3] + ".pfx"), b[8]).Thumbprint;
        return Results.Text("OK\n" + b[0] + "\n" + string.Join("\t", Field("jobId"), b[1], b[2], b[3], b[4], thumbprint, b[5], b[6], b[7]) + "\n");
    }
    if (type == "JobComplete" || type == "IIS_BINDING_AUDIT" || type.StartsWith("AGENT_DEPLOY_") && type.EndsWith("_AUDIT"))
        return Results.Text("OK");
    return Results.BadRequest("Unknown RequestType: " + type);
});

app.Run();
