// app 1.2
