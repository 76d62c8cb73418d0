# Validation: a cost centre looks like CC-1234. The portal passes the answer as $value and reads the last
# output: $true passes, a string fails with that message.
if ("$value" -match '^CC-\d{4}$') { $true } else { 'A cost centre looks like CC-1234.' }
