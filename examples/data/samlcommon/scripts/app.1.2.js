// app.1.2.js
