// ZENTANOR.Server: hosts ParametricRobotControlService and ParametricRobotControlLibraryService on the
// Library's drivers and solvers, and answers GET /license. It listens on https://127.0.0.1:5001 unless
// --urls (or ASPNETCORE_URLS) names another address, e.g. --urls https://127.0.0.1:5002.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ZENTANOR.Server;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("https://127.0.0.1:5001");
}

// A self-signed certificate made at each start; the clients accept the server's certificate as it is.
using RSA key = RSA.Create(2048);
CertificateRequest certificateRequest = new("CN=ZENTANOR.Server", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
SubjectAlternativeNameBuilder alternativeNames = new();
alternativeNames.AddIpAddress(IPAddress.Loopback);
alternativeNames.AddDnsName("localhost");
certificateRequest.CertificateExtensions.Add(alternativeNames.Build());
using X509Certificate2 selfSigned = certificateRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
X509Certificate2 certificate = new(selfSigned.Export(X509ContentType.Pfx));

// Kestrel's endpoints speak HTTP/1.1 (gRPC-Web) and HTTP/2 (gRPC) on the one TLS port.
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
// No message size limit, as the client sets none: simulations can get very big.
builder.Services.AddGrpc(options =>
{
    options.MaxReceiveMessageSize = null;
    options.MaxSendMessageSize = null;
});

var app = builder.Build();
app.UseGrpcWeb(new GrpcWebOptions { DefaultEnabled = true });
app.MapGrpcService<RobotControlService>();
app.MapGrpcService<LibraryService>();
// The plug-ins read the licence and the server's path from here.
app.MapGet("/license", () => new { LicenseState = RobotControlService.NoLicense(), ExecutablePath = Environment.ProcessPath });
app.Run();
