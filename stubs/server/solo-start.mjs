// Stand-in for the Field Atlas Solo engine (app/solo-start.mjs, started by Field-Atlas-Solo.exe)
// and, run on its own, for the Field Atlas server the uploader talks to. It serves the Field Atlas
// endpoints from field-atlas.mjs on 127.0.0.1 and, under Solo (SOLO_MANAGED=1), the /api/solo
// status, desktop-config and desktop-settings endpoints. A "shutdown" line on stdin ends it.
//
// Env: SOLO_PORT (set by Solo) or FIELD_ATLAS_PORT (default 4400), FIELD_ATLAS_KEY (else one is
// generated once and kept in the data folder), STUB_DATA_DIR (default ./stub-data),
// JOURNAL_PATH and SOLO_CLOUD_KEY (initial desktop settings), SOLO_DESKTOP_TOKEN, SOLO_MANAGED,
// FIELD_ATLAS_USERNAME (account name, default "commander").
import fs from 'node:fs';
import http from 'node:http';
import path from 'node:path';
import readline from 'node:readline';
import crypto from 'node:crypto';
import { fieldAtlas, readBody, parseJson, readJson, saveJson } from './field-atlas.mjs';

const KEY_PATTERN = /^fa_journal_[A-Za-z0-9_-]{43}$/;
const managed = process.env.SOLO_MANAGED === '1';
const port = Number(process.env.SOLO_PORT || process.env.FIELD_ATLAS_PORT || 4400);
const origin = 'http://127.0.0.1:' + port + '/';
const dataDir = path.resolve(process.env.STUB_DATA_DIR || path.join(process.cwd(), 'stub-data'));
fs.mkdirSync(dataDir, { recursive: true });

const keyFile = path.join(dataDir, 'field-atlas-key.txt');
let key = process.env.FIELD_ATLAS_KEY || (fs.existsSync(keyFile) ? fs.readFileSync(keyFile, 'utf8').trim() : '');
if (!key) {
  key = 'fa_journal_' + crypto.randomBytes(32).toString('base64url');
  fs.writeFileSync(keyFile, key + '\n', { mode: 0o600 });
}
if (!KEY_PATTERN.test(key)) {
  console.error('FIELD_ATLAS_KEY must look like fa_journal_ followed by 43 characters of A-Z a-z 0-9 _ -.');
  process.exit(1);
}

const settingsFile = path.join(dataDir, 'solo-settings.json');
function desktopConfig() {
  const saved = readJson(settingsFile, {});
  return {
    url: origin.replace(/\/$/, ''),
    key,
    folder: typeof saved.journalFolder === 'string' ? saved.journalFolder : process.env.JOURNAL_PATH || '',
    cloudKey: process.env.SOLO_CLOUD_KEY || (typeof saved.cloudKey === 'string' ? saved.cloudKey : ''),
    verbose: saved.verboseLogging === true,
    demo: false,
  };
}

const atlas = fieldAtlas({ key, dataDir, origin });
const started = new Date().toISOString();

function reply(res, status, body) {
  res.writeHead(status, { 'Content-Type': 'application/json; charset=utf-8', 'Cache-Control': 'no-store' });
  res.end(JSON.stringify(body));
}

async function solo(req, res, pathname) {
  if (pathname === '/api/solo/status' && req.method === 'GET')
    // processId is kept before other fields: Solo looks for "processId":<pid>, in the text.
    return reply(res, 200, { name: 'Field Atlas Solo', processId: process.pid, origin, started, dataDir });
  if (pathname === '/api/solo/desktop-config' && req.method === 'GET') {
    const token = process.env.SOLO_DESKTOP_TOKEN;
    if (!token || req.headers.authorization !== 'Bearer ' + token) return reply(res, 401, { error: 'Desktop token required.' });
    return reply(res, 200, desktopConfig());
  }
  if (pathname === '/api/solo/desktop-settings' && req.method === 'POST') {
    if (req.headers.authorization !== 'Bearer ' + key) return reply(res, 401, { error: 'Missing or wrong upload key.' });
    let body;
    try { body = parseJson(await readBody(req, 65536), 'Settings'); } catch (error) { return reply(res, error.status || 400, { error: error.message }); }
    if (body === null || typeof body !== 'object' || typeof body.journalFolder !== 'string' || typeof body.verboseLogging !== 'boolean')
      return reply(res, 400, { error: 'Send {"journalFolder":"...","verboseLogging":true|false}.' });
    let folder = false;
    try { folder = fs.statSync(body.journalFolder).isDirectory(); } catch { }
    if (!body.journalFolder || !folder) return reply(res, 400, { error: 'Journal folder not found.' });
    saveJson(settingsFile, { ...readJson(settingsFile, {}), journalFolder: body.journalFolder, verboseLogging: body.verboseLogging });
    return reply(res, 200, { ok: true });
  }
  return reply(res, 404, { error: 'Not found.' });
}

const server = http.createServer((req, res) => {
  const pathname = new URL(req.url, origin).pathname;
  if (managed && pathname.startsWith('/api/solo/'))
    solo(req, res, pathname).catch(error => { console.error(error); if (!res.headersSent) reply(res, 500, { error: 'Server error.' }); });
  else atlas(req, res);
});
server.on('error', error => { console.error(error.message); process.exit(1); });
server.listen(port, '127.0.0.1', () => console.log('Field Atlas stand-in ' + origin + ' key ' + key + (managed ? ' (Solo engine)' : '')));

// Only a "shutdown" line stops the engine; end of stdin leaves it running.
readline.createInterface({ input: process.stdin }).on('line', line => {
  if (line.trim() === 'shutdown') { server.close(() => process.exit(0)); server.closeAllConnections(); }
});
process.stdin.on('error', () => { });
