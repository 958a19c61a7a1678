// app.beta.js
