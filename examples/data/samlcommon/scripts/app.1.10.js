// app.1.10.js
