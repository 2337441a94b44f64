/*
 * Runs xUnit tests against Service, where only the sms test works without the PAC stub. EnvioTests
 * shares one PacStub through IClassFixture. That fixture starts the stub with dotnet run, waits
 * for it to listen, pins the stub's certificate, and writes a temporary client PFX and batch file.
 * Dispose kills the stub's whole process tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using GenerarCFDI_IF;
using Xunit;

public class SmsTests
{
    [Fact]
    public void SmsDevuelveSuEntrada() => Assert.Equal("hola", Service.sms("hola"));
}

public class PacStub : IDisposable
{
    /// <summary>
    /// The port must match the 8444 given to dotnet run below; GetTempFileName creates both files
    /// empty, and the constructor fills them.
    /// </summary>
    public readonly string Endpoint = "https://localhost:8444/", Pfx = Path.GetTempFileName(), Lote = Path.GetTempFileName();
    readonly Process proceso;

    public PacStub()
    {
        // Assumes the test binaries sit four levels below the folder holding stubs, as in
        // tests/bin/Debug/<tfm>/.
        var stubs = Path.GetFullPath("../../../../stubs", AppContext.BaseDirectory);
        proceso = Process.Start(new ProcessStartInfo("dotnet", "run PacStub.cs -- 8444") { WorkingDirectory = stubs, RedirectStandardOutput = true })!;
        // Blocks until Kestrel logs that it is listening, which also means the stub has already
        // written pac-stub.pem; if the stub exits first, ReadLine gives null and the constructor
        // throws.
        while (!proceso.StandardOutput.ReadLine()!.Contains("Now listening")) { }
        var servidor = X509CertificateLoader.LoadCertificateFromFile(stubs + "/pac-stub.pem").Thumbprint;
        // Process-wide, so any client consulting ServicePointManager accepts only the stub's
        // self-signed certificate, matched by hash against the PEM's thumbprint.
        ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => c!.GetCertHashString() == servidor;
        var cliente = new CertificateRequest("CN=ERP de prueba", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        File.WriteAllBytes(Pfx, cliente.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1)).Export(X509ContentType.Pfx, "secreto"));
        // Two sibling elements with no single root.
        File.WriteAllText(Lote, "<Comprobante Folio=\"1\"/><Comprobante Folio=\"2\"/>");
    }

    public void Dispose() => proceso.Kill(true);
}

public class EnvioTests(PacStub pac) : IClassFixture<PacStub>
{
    const string Accion = "http://tempuri.org/GenerarCFDI";

    [Fact]
    public void EnviaElLoteYDevuelveLaRespuestaSinEscapar()
    {
        var envios = Directory.CreateTempSubdirectory().FullName;
        // The stub re-serializes each document, hence the space before "/>"; its cliente attribute
        // echoes the client certificate subject. The saved copy keeps the original text wrapped in
        // <root>.
        var respuesta = Service.generaCFDI33_IF(pac.Lote, pac.Pfx, "secreto", pac.Endpoint, Accion, envios);
        Assert.Contains("<Comprobante Folio=\"1\" />", respuesta);
        Assert.Contains("<Comprobante Folio=\"2\" />", respuesta);
        Assert.Contains("CN=ERP de prueba", respuesta);
        var copia = File.ReadAllText(Assert.Single(Directory.GetFiles(envios, "*.xml")));
        Assert.Contains("<tem:GenerarCFDI>", copia);
        Assert.Contains("<root><Comprobante Folio=\"1\"/><Comprobante Folio=\"2\"/></root>", copia);
    }

    [Fact]
    public void LosErroresVuelvenComoTexto()
    {
        // A missing batch file gives Exception #2, while a wrong PFX password or an unknown
        // SOAPAction, which the stub answers with a 500 fault, gives Exception #1.
        Assert.StartsWith("Exception #2:", Service.generaCFDI33_IF(pac.Lote + ".no", pac.Pfx, "secreto", pac.Endpoint, Accion, null));
        Assert.StartsWith("Exception #1:", Service.generaCFDI33_IF(pac.Lote, pac.Pfx, "mal", pac.Endpoint, Accion, null));
        Assert.StartsWith("Exception #1:", Service.generaCFDI33_IF(pac.Lote, pac.Pfx, "secreto", pac.Endpoint, "otra", null));
    }
}
