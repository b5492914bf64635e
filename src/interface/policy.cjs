// The window's rules: only the interface's own local pages load inside the window, web links
// open in the system browser, and permission requests are refused.
const path = require('path');
const { pathToFileURL } = require('url');
const { shell } = require('electron');

const pages = ['loading.html', 'offline.html'].map(name => pathToFileURL(path.join(__dirname, name)).href);

function openOutside(url) {
  if (/^https?:/i.test(url)) shell.openExternal(url);
}

function apply(window) {
  const contents = window.webContents;
  contents.on('will-navigate', (event, url) => {
    if (!pages.includes(url)) {
      event.preventDefault();
      openOutside(url);
    }
  });
  contents.setWindowOpenHandler(({ url }) => {
    openOutside(url);
    return { action: 'deny' };
  });
  contents.session.setPermissionRequestHandler((_contents, _permission, callback) => callback(false));
}

module.exports = { apply };
