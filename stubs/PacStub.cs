// Stand-in for the PAC's GenerarCFDI SOAP service (the real one can't be had here), for tests and tries only.
#:sdk Microsoft.NET.Sdk.Web
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using Microsoft.AspNetCore.Server.Kestrel.Https;

var solicitud = new CertificateRequest("CN=localhost", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var certificado = solicitud.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
File.WriteAllText("pac-stub.pem", certificado.ExportCertificatePem());

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, int.Parse(args[0]), l => l.UseHttps(o =>
{
    o.ServerCertificate = certificado;
    o.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
    o.AllowAnyClientCertificate();
})));
var app = builder.Build();
XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/", tem = "http://tempuri.org/";
string Sobre(object cuerpo) => new XElement(soap + "Envelope", new XElement(soap + "Body", cuerpo)).ToString();

app.MapPost("/", async (HttpContext c) =>
{
    if (c.Request.Headers["SOAPAction"] != "http://tempuri.org/GenerarCFDI")
        return Results.Content(Sobre(new XElement(soap + "Fault", new XElement("faultcode", "soap:Client"), new XElement("faultstring", "SOAPAction desconocida"))), "text/xml", null, 500);
    var sobre = await XDocument.LoadAsync(c.Request.Body, LoadOptions.None, default);
    var lote = XElement.Parse(sobre.Descendants(tem + "batchCFDI").Single().Value);
    var resultado = new XElement("resultado", new XAttribute("cliente", c.Connection.ClientCertificate!.Subject),
        lote.Elements().Select(d => new XElement("cfdi", new XAttribute("uuid", Guid.NewGuid()), d)));
    return Results.Content(Sobre(new XElement(tem + "GenerarCFDIResponse", new XElement(tem + "GenerarCFDIResult", resultado.ToString()))), "text/xml");
});
app.Run();
