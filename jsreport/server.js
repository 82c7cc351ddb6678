// Starts jsreport on port 5488 with the templates kept as files in ./data.
const path = require('path')
const jsreport = require('@jsreport/jsreport-core')({
  rootDirectory: __dirname,
  httpPort: 5488,
  store: { provider: 'fs' },
  extensions: {
    'fs-store': { dataDirectory: path.join(__dirname, 'data') },
    express: { enabled: true }
  }
})

jsreport.use(require('@jsreport/jsreport-fs-store')())
jsreport.use(require('@jsreport/jsreport-express')())
jsreport.use(require('@jsreport/jsreport-handlebars')())

jsreport.init().then(() => {
  console.log('jsreport listening on http://127.0.0.1:5488')
}).catch((e) => {
  console.error(e)
  process.exit(1)
})
