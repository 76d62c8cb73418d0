# Default value of the cost centre question.
'CC-1000'
