# Stand-in for the PowerShell engine of System.Management.Automation (a runspace running one pipeline):
# pwsh runs this with the input {marker, script, variables} as JSON on standard input. It sets the
# variables, runs the script and writes one JSON record a line, each line starting with the marker:
# the script's output objects, the host writes, a terminating error, and at the end the $error list.
$__sma = [Console]::In.ReadToEnd() | ConvertFrom-Json -AsHashtable
foreach ($__smaName in $__sma.variables.Keys) {
    Set-Variable -Name $__smaName -Value $__sma.variables[$__smaName] -Scope Global
}

function __SmaEmit([hashtable]$Record) {
    [Console]::Out.WriteLine($__sma.marker + (ConvertTo-Json -InputObject $Record -Compress -Depth 3 -EscapeHandling EscapeNonAscii))
}

function __SmaWrite($Item) {
    if ($Item -is [System.Management.Automation.ErrorRecord]) {
        __SmaEmit @{ kind = 'error'; text = $Item.ToString() }
    } elseif ($Item -is [System.Management.Automation.WarningRecord]) {
        __SmaEmit @{ kind = 'warning'; text = $Item.Message }
    } elseif ($Item -is [System.Management.Automation.VerboseRecord]) {
        __SmaEmit @{ kind = 'verbose'; text = $Item.Message }
    } elseif ($Item -is [System.Management.Automation.DebugRecord]) {
        __SmaEmit @{ kind = 'debug'; text = $Item.Message }
    } elseif ($Item -is [System.Management.Automation.InformationRecord]) {
        if ($Item.MessageData -is [System.Management.Automation.HostInformationMessage]) {
            # Write-Host; other information records are not shown at the default preference and are left out.
            $m = $Item.MessageData
            __SmaEmit @{ kind = 'host'; text = $m.Message; noNewLine = [bool]$m.NoNewLine
                foreground = $(if ($null -ne $m.ForegroundColor) { [int]$m.ForegroundColor })
                background = $(if ($null -ne $m.BackgroundColor) { [int]$m.BackgroundColor }) }
        }
    } else {
        # An output object: its type and its value as JSON.
        $value = if ($Item -is [string] -or $Item -is [ValueType]) { $Item.PSObject.BaseObject } else { $Item }
        __SmaEmit @{ kind = 'output'; type = $(if ($null -ne $Item) { $Item.GetType().FullName })
            json = (ConvertTo-Json -InputObject $value -Depth 10 -Compress -EscapeHandling EscapeNonAscii -WarningAction SilentlyContinue) }
    }
}

$Error.Clear()
try {
    & ([scriptblock]::Create($__sma.script)) *>&1 | ForEach-Object { __SmaWrite $_ }
} catch {
    __SmaEmit @{ kind = 'failed'; text = $_.Exception.Message; runtime = $_.Exception -is [System.Management.Automation.RuntimeException] }
}
__SmaEmit @{ kind = 'errors'; errors = @($Error | Where-Object { $_ -is [System.Management.Automation.ErrorRecord] } | ForEach-Object {
    @{ text = $_.Exception.Message; runtime = $_.Exception -is [System.Management.Automation.RuntimeException]
        line = $_.InvocationInfo.ScriptLineNumber; offset = $_.InvocationInfo.OffsetInLine; lineText = $_.InvocationInfo.Line
        category = $_.CategoryInfo.ToString(); errorId = $_.FullyQualifiedErrorId }
}) }
