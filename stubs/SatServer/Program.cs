// Stand-in for the SAT servers (bulk-download SOAP services, CFDI status service and web portal),
// for tests and local runs only. Usage:
//   dotnet run --project stubs/SatServer -- --port 5080 --cfdis <folder of CFDI XMLs>
//     [--cancelados <file of "UUID|yyyy-MM-dd" lines>] [--contribuyentes <file of "RFC|CIEC password" lines>]
//     [--por-paquete <CFDIs per package>]
// Then set SATDM_SAT_URL=http://127.0.0.1:5080 for the program.
using SatServer;

var app = SatServerHost.Create(SatServerOptions.Parse(args));
app.Run();
