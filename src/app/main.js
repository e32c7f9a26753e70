const { app, BrowserWindow } = require('electron');
const path = require('path');

// The launcher names the profile folder; Electron keeps the app's data there.
if (process.env.WEBPACKAGER_PROFILE_DIR) app.setPath('userData', process.env.WEBPACKAGER_PROFILE_DIR);

app.whenReady().then(() => new BrowserWindow({ width: 1024, height: 768 }).loadFile(path.join(__dirname, 'index.html')));
app.on('window-all-closed', () => app.quit());
