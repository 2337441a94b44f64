using GenerarCFDI_IF;
using Xunit;

public class SmsTests
{
    [Fact]
    public void SmsDevuelveSuEntrada() => Assert.Equal("hola", Service.sms("hola"));
}
