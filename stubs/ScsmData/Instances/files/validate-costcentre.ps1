# Validation: a cost centre looks like CC-1234.
param($Value)
$ok = "$Value" -match '^CC-\d{4}$'
[pscustomobject]@{ Result = $ok; Message = $(if ($ok) { '' } else { 'A cost centre looks like CC-1234.' }) }
