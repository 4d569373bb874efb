// Stand-in for the DocLite converter backend, which is not part of this repository.
// Each request line on stdin is answered at once with an HTML paragraph on stdout;
// an empty line is an error on stderr and makes the exit code 1. Exits when stdin ends.
'use strict';
const lines = require('readline').createInterface({ input: process.stdin });
lines.on('line', (line) => {
  if (line === '') {
    process.stderr.write('[sidecar] empty request\n');
    process.exitCode = 1;
    return;
  }
  process.stdout.write('<p>' + line + '</p>\n');
});
