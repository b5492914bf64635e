// Main-process entry of the desktop interface: opens the app window under the rules from
// policy.cjs and shows loading.html.
const path = require('path');
const { app, BrowserWindow } = require('electron');
const policy = require('./policy.cjs');

app.whenReady().then(() => {
  const window = new BrowserWindow({ width: 1100, height: 720, webPreferences: { contextIsolation: true, sandbox: true } });
  policy.apply(window);
  window.loadFile(path.join(__dirname, 'loading.html'));
});

app.on('window-all-closed', () => app.quit());
