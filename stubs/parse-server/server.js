// Stand-in for the DIVR back end: parse-server on PostgreSQL, files on disk, mails to an outbox file.
const fs = require('fs');
const path = require('path');
const env = process.env;
const port = Number(env.PARSE_PORT || 1337);
const dataDir = path.resolve(env.DIVR_DATA_DIR || '/tmp/divr-parse');
const url = `http://127.0.0.1:${port}/parse`;
fs.mkdirSync(dataDir, { recursive: true });
process.chdir(dataDir);

const express = require('express');
const { ParseServer } = require('parse-server');
const FSFilesAdapter = require('@parse/fs-files-adapter');
const outbox = require('./outbox');

const api = new ParseServer({
    appId: env.PARSE_APP_ID || 'divr',
    masterKey: env.PARSE_MASTER_KEY || 'divr-master',
    databaseURI: env.PARSE_DATABASE_URI || 'postgres://divr:divr@127.0.0.1:5432/divr',
    serverURL: url,
    publicServerURL: url,
    appName: 'DIVR',
    cloud: path.join(__dirname, 'cloud', 'main.js'),
    filesAdapter: new FSFilesAdapter(),
    emailAdapter: outbox(path.join(dataDir, 'outbox.jsonl')),
    directAccess: false,
    allowClientClassCreation: true,
    fileUpload: { enableForPublic: true, enableForAnonymousUser: true, enableForAuthenticatedUser: true },
    passwordPolicy: { resetPasswordSuccessOnInvalidEmail: false },
    verifyUserEmails: false,
    preventLoginWithUnverifiedEmail: false,
});

api.start().then(() =>
{
    const app = express();
    app.use('/parse', api.app);
    app.listen(port, '127.0.0.1', () => console.log(`DIVR parse-server on ${url}`));
}).catch(e =>
{
    console.error(e);
    process.exit(1);
});
