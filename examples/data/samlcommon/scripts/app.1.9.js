// app.1.9.js
