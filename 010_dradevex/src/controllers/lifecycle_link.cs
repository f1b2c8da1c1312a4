// controllers.lifecycle is 014_supportdiagnostics/src/controllers/lifecycle.cs, compiled into this
// program as well (see dradevex.csproj). Its namespace is support_diagnostics.controllers and it
// reads App.runtime: these two aliases point both names at this program's own types.
global using lifecycle = support_diagnostics.controllers.lifecycle;
global using App = dradevex.App;
