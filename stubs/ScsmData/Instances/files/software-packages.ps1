# External query: the rows as a JSON array (the portal reads a JSON string), one object per software
# package with the columns of the question; $filterValue is the text the user typed, if any.
$rows = @(
  [pscustomobject]@{ Name = 'Office'; Version = '2024' },
  [pscustomobject]@{ Name = 'Visio'; Version = '2024' },
  [pscustomobject]@{ Name = 'Acrobat Reader'; Version = '25' }
) | Where-Object { -not $filterValue -or $_.Name -like "*$filterValue*" }
ConvertTo-Json -InputObject @($rows)
