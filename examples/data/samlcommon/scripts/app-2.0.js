// app-2.0.js
