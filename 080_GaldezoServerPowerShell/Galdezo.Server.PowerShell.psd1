# Module manifest of the Galdezo Server PowerShell module; it lies beside Galdezo.Server.PowerShell.dll.
@{
    RootModule           = 'Galdezo.Server.PowerShell.dll'
    ModuleVersion        = '4.2.3735.5913'
    GUID                 = '437b82d3-9618-4709-94fe-1468abef7dfa'
    Description          = 'Manages Galdezo Server through its REST API v3.'
    PowerShellVersion    = '7.6'
    CompatiblePSEditions = @('Core')
    CmdletsToExport      = '*'
    FunctionsToExport    = @()
    VariablesToExport    = @()
    AliasesToExport      = @()
}
