// A stand-in for the real host program, which is not in this repo: the smallest Node.js host that
// lets Talvelor.exe start and run. Plain Node, no packages. Point TALVELOR_SHELL_HOST at this file;
// stubs/ is then the resources folder. Events come in one JSON object a line on stdin, ops go out
// one JSON object a line on stdout; it ends when stdin closes.
'use strict';
const path = require('path');
const readline = require('readline');

// the folder the app names as its resources, else three levels up from here
const resources = process.env.TALVELOR_SHELL_RESOURCES || path.resolve(__dirname, '..', '..', '..');

function send(op, fields) {
  process.stdout.write(JSON.stringify({ op, ...fields }) + '\n');
}

// no master key file: the app then answers ready with an error and keeps secrets in memory
send('init', {
  webview: { debug: false },
  scheme: { root: resources },
  tray: { tooltip: 'Talvelor (stub host)' },
});

readline.createInterface({ input: process.stdin }).on('line', (line) => {
  if (line.trim() === '') return;
  let event;
  try { event = JSON.parse(line); } catch { console.error('stub host: not json:', line); return; }
  switch (event.ev) {
    case 'ready':
      if (event.error) console.error('stub host: ready:', event.error);
      send('tray.menu', { items: [{ id: 'quit', label: 'Quit' }] });
      // http://stub.talvelor.localhost/ serves <resources>/stub/assets/stub/index.html
      send('window.open', {
        window: { id: 'stub', title: 'Talvelor stub host', url: 'http://stub.talvelor.localhost/', width: 480, height: 320 },
      });
      break;
    case 'tray':
      if (event.id === 'quit') send('quit', {});
      else console.error('stub host: event', line);
      break;
    case 'quit':
      send('quit', {});
      break;
    default:
      console.error('stub host: event', line);
  }
});
