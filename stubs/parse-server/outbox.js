// Stand-in for a mail service: parse-server email adapter appending each mail as a JSON line to an outbox file.
const fs = require('fs');

module.exports = file => ({
    sendMail: async ({ to, subject, text }) => fs.appendFileSync(file, JSON.stringify({ to, subject, text }) + '\n'),
});
