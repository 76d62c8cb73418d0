# External query: one object per software package, with the columns of the question.
@(
  [pscustomobject]@{ Name = 'Office'; Version = '2024' },
  [pscustomobject]@{ Name = 'Visio'; Version = '2024' },
  [pscustomobject]@{ Name = 'Acrobat Reader'; Version = '25' }
)
