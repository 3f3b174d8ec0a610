// The files of the project name the host's field and special-value types without agreeing on
// their namespaces (for example SpecialDouble with only PrisaDex.MLInfrastructure imported), so
// these namespaces are imported once for the whole project.
global using PrisaDex.MLInfrastructure;
global using PrisaDex.MLInfrastructure.Enums;
global using PrisaDex.MLInfrastructure.Types;

// Several pieces of the variable-field node write host script-generation types as
// ScriptGenerator.X (for example ScriptGenerator.ScriptHelpers); this alias makes them resolve.
global using ScriptGenerator = PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
