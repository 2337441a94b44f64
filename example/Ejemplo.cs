/*
 * Prints what Service.sms returns, then calls generaCFDI33_IF with five command-line arguments and
 * an optional sixth.
 */
#:project ../src/GenerarCFDI_IF.csproj
using GenerarCFDI_IF;

Console.WriteLine(Service.sms("GenerarCFDI_IF listo"));
Console.WriteLine(Service.generaCFDI33_IF(args[0], args[1], args[2], args[3], args[4], args.ElementAtOrDefault(5)));
