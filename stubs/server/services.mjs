// Stand-in for the fixed HTTPS services Field Atlas calls: the EDDN upload gateway, EDSM (journal
// upload, discard list, system and traffic look-ups), Inara's inapi v1, EDAstro's journal API,
// Canonn's event API, the Solo update channel and the shared cloud feed (served by field-atlas.mjs).
// For local testing only: one Node process, TLS on 127.0.0.1 ports 443 and 4430, routed by the
// Host header; stubs/setup-hosts.sh points the names here and writes the certificate.
// Start (as root, for port 443): node stubs/server/services.mjs
// Env: STUB_DATA_DIR (default ./stub-data; stores go to <dir>/services/<service>, the cloud feed to
//      <dir>/cloud-feed), STUB_CERT_DIR (default /etc/field-atlas-stubs: cert.pem, key.pem),
//      INARA_API_KEY (else <dir>/services/inara/api-key.txt; with neither, every key is refused),
//      EDSM_API_KEY (else <dir>/services/edsm/api-key.txt; with neither, any non-empty key passes),
//      SOLO_RELEASE (default S-1.0.1), SOLO_UPGRADE_CODE, CLOUD_FEED_KEY.
import https from 'node:https';
import fs from 'node:fs';
import path from 'node:path';
import crypto from 'node:crypto';
import { fieldAtlas } from './field-atlas.mjs';

const dataRoot = path.resolve(process.env.STUB_DATA_DIR || './stub-data');
const certDir = process.env.STUB_CERT_DIR || '/etc/field-atlas-stubs';
const DAY = 86400000;

function folder(service) {
  const dir = path.join(dataRoot, 'services', service);
  fs.mkdirSync(dir, { recursive: true });
  return dir;
}
function append(service, file, record) { fs.appendFileSync(path.join(folder(service), file), stringify(record) + '\n'); }
function configuredKey(service, env) {
  if (process.env[env]) return process.env[env];
  try { return fs.readFileSync(path.join(folder(service), 'api-key.txt'), 'utf8').trim(); } catch { return ''; }
}

// System addresses can exceed 2^53, so integers of 16 or more digits are kept as marked strings
// while parsed and written back as bare numbers.
const BIG = '\u0000int:';
function parse(text) {
  return JSON.parse(text.replace(/"(?:[^"\\]|\\.)*"|(?<![\d.eE+-])-?\d{16,}(?![\d.eE])/g,
    token => token[0] === '"' ? token : '"\\u0000int:' + token + '"'));
}
function stringify(value) { return JSON.stringify(value).replace(/"\\u0000int:(-?\d+)"/g, '$1'); }
function integerText(value) {
  if (typeof value === 'string' && value.startsWith(BIG)) return value.slice(BIG.length);
  return Number.isInteger(value) ? String(value) : null;
}
const isObj = v => v !== null && typeof v === 'object' && !Array.isArray(v);
const text = v => typeof v === 'string' && v.trim() !== '';
const isDate = v => typeof v === 'string' && !Number.isNaN(Date.parse(v));

function readBody(req, limit = 16 << 20) {
  return new Promise((resolve, reject) => {
    const parts = []; let size = 0;
    req.on('data', chunk => { size += chunk.length; if (size <= limit) parts.push(chunk); });
    req.on('end', () => size > limit ? reject(Object.assign(new Error('Request body too large'), { status: 413 }))
      : resolve(Buffer.concat(parts).toString('utf8')));
    req.on('error', reject);
  });
}
function send(res, status, body, type = 'application/json') {
  const data = Buffer.isBuffer(body) ? body : Buffer.from(typeof body === 'string' ? body : stringify(body));
  res.writeHead(status, { 'content-type': type, 'content-length': data.length });
  res.end(data);
}
const notFound = res => send(res, 404, 'Not found\n', 'text/plain; charset=utf-8');
const wrongMethod = res => send(res, 405, 'Method not allowed\n', 'text/plain; charset=utf-8');

// ---- EDDN: POST /upload/ takes one message envelope; "OK" or "FAIL: ..." as text.
function eddnProblem(m) {
  if (!isObj(m)) return 'the message is not a JSON object';
  if (typeof m.$schemaRef !== 'string' || !/^https:\/\/eddn\.edcd\.io\/schemas\/[a-z_]+\/\d+(\/test)?$/.test(m.$schemaRef))
    return '$schemaRef is missing or is not an EDDN schema address';
  if (!isObj(m.header)) return 'header is missing';
  for (const key of ['uploaderID', 'softwareName', 'softwareVersion'])
    if (!text(m.header[key])) return 'header.' + key + ' is missing';
  if (!isObj(m.message) || Object.keys(m.message).length === 0) return 'message is missing';
  if (!isDate(m.message.timestamp)) return 'message.timestamp is missing or not a date-time';
  return null;
}
async function eddn(req, res, url) {
  if (url.pathname !== '/upload/') return notFound(res);
  if (req.method !== 'POST') return wrongMethod(res);
  const body = await readBody(req, 4 << 20);
  let message;
  try { message = parse(body); } catch (e) { return send(res, 400, 'FAIL: JSON parsing: ' + e.message, 'text/plain; charset=utf-8'); }
  const problem = eddnProblem(message);
  if (problem) return send(res, 400, 'FAIL: Schema Validation: ' + problem, 'text/plain; charset=utf-8');
  message.header.gatewayTimestamp = new Date().toISOString();
  append('eddn', 'messages.jsonl', message);
  send(res, 200, 'OK', 'text/plain; charset=utf-8');
}

// ---- EDSM: journal batches, the discard list, and system/traffic look-ups built from the
// location events it stored.
const EDSM_DISCARD = ['Music', 'ReceiveText', 'SendText', 'Friends', 'Screenshot', 'Shutdown', 'NpcCrewPaidWage',
  'ReservoirReplenished', 'HeatWarning', 'UnderAttack', 'WingAdd', 'WingJoin', 'WingLeave', 'WingInvite'];
const edsmStored = new Set();
const edsmSystems = new Map(); // lower-case name -> { id64, name, commander, first, jumps: [ms] }
function edsmKey(commander, event) {
  const copy = Object.fromEntries(Object.entries(event).filter(([key]) => !key.startsWith('_')));
  return commander.toLowerCase() + '\n' + stringify(copy);
}
function edsmRecord(commander, event) {
  edsmStored.add(edsmKey(commander, event));
  const id64 = integerText(event.SystemAddress);
  if (!['FSDJump', 'Location', 'CarrierJump'].includes(event.event) || !text(event.StarSystem) || id64 === null) return;
  const lower = event.StarSystem.toLowerCase();
  let system = edsmSystems.get(lower);
  if (!system) edsmSystems.set(lower, system = { id64, name: event.StarSystem, commander, first: Date.parse(event.timestamp), jumps: [] });
  if (event.event !== 'Location') system.jumps.push(Date.parse(event.timestamp));
}
try {
  for (const line of fs.readFileSync(path.join(folder('edsm'), 'events.jsonl'), 'utf8').split('\n'))
    if (line.trim()) { const row = parse(line); edsmRecord(row.commanderName, row.event); }
} catch (e) { if (e.code !== 'ENOENT') throw e; }

async function edsm(req, res, url) {
  if (url.pathname === '/api-journal-v1/discard') return req.method === 'GET' ? send(res, 200, EDSM_DISCARD) : wrongMethod(res);
  if (url.pathname === '/api-journal-v1') {
    if (req.method !== 'POST') return wrongMethod(res);
    const form = new URLSearchParams(await readBody(req));
    const commander = form.get('commanderName') || '', apiKey = form.get('apiKey') || '', expected = configuredKey('edsm', 'EDSM_API_KEY');
    if (!text(commander)) return send(res, 200, { msgnum: 201, msg: 'Missing commander name' });
    if (!text(apiKey)) return send(res, 200, { msgnum: 202, msg: 'Missing API key' });
    if (expected && apiKey !== expected) return send(res, 200, { msgnum: 203, msg: 'Commander name/API Key not found' });
    if (!text(form.get('fromSoftware')) || !text(form.get('fromSoftwareVersion')))
      return send(res, 200, { msgnum: 204, msg: 'Missing software name or version' });
    let events;
    try { events = parse(form.get('message') || ''); } catch { events = null; }
    if (!Array.isArray(events)) return send(res, 200, { msgnum: 206, msg: 'Cannot decode JSON message' });
    if (events.length === 0) return send(res, 200, { msgnum: 207, msg: 'Empty message' });
    const received = new Date().toISOString();
    const results = events.map(event => {
      if (!isObj(event) || !text(event.event) || !isDate(event.timestamp)) return { msgnum: 301, msg: 'Not a journal event' };
      if (EDSM_DISCARD.includes(event.event)) return { msgnum: 302, msg: 'Event discarded' };
      if (edsmStored.has(edsmKey(commander, event))) return { msgnum: 304, msg: 'Message already stored' };
      append('edsm', 'events.jsonl', { received, commanderName: commander, fromSoftware: form.get('fromSoftware'),
        fromSoftwareVersion: form.get('fromSoftwareVersion'), fromGameVersion: form.get('fromGameVersion'), event });
      edsmRecord(commander, event);
      return { msgnum: 100, msg: 'Message stored' };
    });
    return send(res, 200, { msgnum: 100, msg: 'OK', events: results });
  }
  if (url.pathname === '/api-system-v1/traffic' || url.pathname === '/api-v1/system') {
    if (req.method !== 'GET') return wrongMethod(res);
    const system = edsmSystems.get((url.searchParams.get('systemName') || '').toLowerCase());
    if (!system) return send(res, 200, {});
    if (url.pathname === '/api-v1/system')
      return send(res, 200, url.searchParams.get('showId') === '1' ? { name: system.name, id64: BIG + system.id64 } : { name: system.name });
    const now = Date.now(), since = ms => system.jumps.filter(t => t > now - ms).length;
    return send(res, 200, { id64: BIG + system.id64, name: system.name,
      discovery: { commander: system.commander, date: new Date(system.first).toISOString().slice(0, 19).replace('T', ' ') },
      traffic: { total: system.jumps.length, week: since(7 * DAY), day: since(DAY) } });
  }
  notFound(res);
}

// ---- Inara: POST /inapi/v1/ with a header (APIkey, commander) and a list of events.
async function inara(req, res, url) {
  if (url.pathname !== '/inapi/v1/') return notFound(res);
  if (req.method !== 'POST') return wrongMethod(res);
  const fail = reason => send(res, 200, { header: { eventStatus: 400, eventStatusText: reason } });
  let data;
  try { data = parse(await readBody(req)); } catch { return fail('Invalid JSON'); }
  const header = isObj(data) && isObj(data.header) ? data.header : null;
  if (!header || !Array.isArray(data.events)) return fail('Invalid request: header and events are required');
  if (!text(header.appName) || !text(header.appVersion)) return fail('Missing application name or version');
  const expected = configuredKey('inara', 'INARA_API_KEY');
  if (!expected || header.APIkey !== expected) return fail('Invalid API key');
  if (!text(header.commanderName) && !text(header.commanderFrontierID)) return fail('Missing commander name');
  const received = new Date().toISOString();
  const events = data.events.map(event => {
    if (!isObj(event) || !text(event.eventName)) return { eventStatus: 400, eventStatusText: 'Missing event name' };
    if (!isDate(event.eventTimestamp)) return { eventStatus: 400, eventStatusText: 'Invalid event timestamp' };
    if (Date.parse(event.eventTimestamp) < Date.now() - 30 * DAY) return { eventStatus: 400, eventStatusText: 'Event is older than 30 days' };
    if (!('eventData' in event)) return { eventStatus: 400, eventStatusText: 'Missing event data' };
    append('inara', 'events.jsonl', { received, appName: header.appName, appVersion: header.appVersion,
      commanderName: header.commanderName, commanderFrontierID: header.commanderFrontierID, event });
    return { eventStatus: 200 };
  });
  send(res, 200, { header: { eventStatus: 200 }, events });
}

// ---- EDAstro: GET /api/accepting lists the events it takes; POST /api/journal takes
// [ {appName, appVersion, isBeta}, event, ... ].
const EDASTRO_ACCEPTING = ['Fileheader', 'LoadGame', 'Location', 'FSDJump', 'CarrierJump', 'StartJump', 'Scan', 'ScanBaryCentre',
  'FSSDiscoveryScan', 'FSSAllBodiesFound', 'FSSBodySignals', 'FSSSignalDiscovered', 'SAAScanComplete', 'SAASignalsFound',
  'CodexEntry', 'ScanOrganic', 'ApproachSettlement', 'Touchdown', 'Docked', 'NavBeaconScan'];
async function edastro(req, res, url) {
  if (url.pathname === '/api/accepting') return req.method === 'GET' ? send(res, 200, EDASTRO_ACCEPTING) : wrongMethod(res);
  if (url.pathname !== '/api/journal') return notFound(res);
  if (req.method !== 'POST') return wrongMethod(res);
  const fail = message => send(res, 400, { status: 400, message });
  let list;
  try { list = parse(await readBody(req)); } catch { return fail('Invalid JSON'); }
  if (!Array.isArray(list) || list.length < 2) return fail('Expected an array of the application header and at least one event');
  const [app, ...events] = list;
  if (!isObj(app) || !text(app.appName) || !text(app.appVersion)) return fail('The first element must give appName and appVersion');
  if (events.some(e => !isObj(e) || !text(e.event) || !isDate(e.timestamp))) return fail('Every event needs an event name and a timestamp');
  const accepted = events.filter(e => EDASTRO_ACCEPTING.includes(e.event)), received = new Date().toISOString();
  for (const event of accepted) append('edastro', 'events.jsonl', { received, appName: app.appName, appVersion: app.appVersion, isBeta: app.isBeta, event });
  send(res, 200, { status: 200, message: 'OK', stored: accepted.length, ignored: events.length - accepted.length });
}

// ---- Canonn: GET /postEventWhitelist gives the event definitions it wants; POST /postEvent takes
// an array of { payload, original, eventType, commander }.
const CANONN_WHITELIST = [
  { description: 'Codex entries', definition: { event: 'CodexEntry' } },
  { description: 'Organic scans', definition: { event: 'ScanOrganic' } },
  { description: 'Surface signals', definition: { event: 'SAASignalsFound' } },
];
function canonnProblem(item) {
  if (!isObj(item) || !isObj(item.payload) || !isObj(item.original)) return 'payload and original are required';
  if (!text(item.eventType) || item.eventType !== item.original.event) return 'eventType must match the original event';
  if (!CANONN_WHITELIST.some(rule => Object.entries(rule.definition).every(([key, value]) =>
    key in item.original && stringify(item.original[key]) === stringify(value)))) return 'event is not on the whitelist';
  if (!text(item.commander)) return 'commander is required';
  const p = item.payload;
  if (!text(p.systemName) || integerText(p.systemAddress) === null) return 'systemName and systemAddress are required';
  if (!Array.isArray(p.systemCoordinates) || p.systemCoordinates.length !== 3 || !p.systemCoordinates.every(Number.isFinite))
    return 'systemCoordinates must be three numbers';
  if (!text(p.clientVersion)) return 'clientVersion is required';
  return null;
}
async function canonn(req, res, url) {
  if (url.pathname === '/postEventWhitelist') return req.method === 'GET' ? send(res, 200, CANONN_WHITELIST) : wrongMethod(res);
  if (url.pathname !== '/postEvent') return notFound(res);
  if (req.method !== 'POST') return wrongMethod(res);
  let items;
  try { items = parse(await readBody(req)); } catch { return send(res, 400, [{ error: 'Invalid JSON' }]); }
  if (!Array.isArray(items) || items.length === 0) return send(res, 400, [{ error: 'Expected a non-empty array of events' }]);
  const problems = items.map(canonnProblem);
  if (problems.some(Boolean)) return send(res, 400, problems.map((error, index) => error ? { index, error } : { index }));
  const received = new Date().toISOString();
  for (const item of items) append('canonn', 'events.jsonl', { received, ...item });
  send(res, 200, items.map(item => ({ client: item.payload.clientVersion, eventType: item.eventType, stored: true })));
}

// ---- Solo update channel: /solo/latest.json and the package it names, built here in the msi
// stand-in form ("[Property]" then Name=Value lines).
const release = process.env.SOLO_RELEASE || 'S-1.0.1';
const msi = Buffer.from('[Property]\nProductName=Field Atlas Solo (Preview)\nUpgradeCode='
  + (process.env.SOLO_UPGRADE_CODE || '{D67AAB87-ABF9-473C-B8D4-2A90156EBD94}')
  + '\nProductVersion=' + release.replace(/^S-/, '') + '\n', 'utf8');
const manifest = { application: 'Field Atlas Solo', channel: 'stable', platform: 'windows-x64', version: release,
  url: '/solo/Field-Atlas-Solo-' + release + '.msi', bytes: msi.length, sha256: crypto.createHash('sha256').update(msi).digest('hex') };
fs.writeFileSync(path.join(folder('solo-updates'), 'latest.json'), stringify(manifest) + '\n');
fs.writeFileSync(path.join(folder('solo-updates'), path.basename(manifest.url)), msi);
function solo(req, res, url) {
  if (req.method !== 'GET') return wrongMethod(res);
  if (url.pathname === '/solo/latest.json') return send(res, 200, manifest);
  if (url.pathname === manifest.url) return send(res, 200, msi, 'application/x-msi');
  notFound(res);
}

// ---- Shared cloud feed, served by the field-atlas.mjs stand-in.
const cloudDir = path.join(dataRoot, 'cloud-feed');
fs.mkdirSync(cloudDir, { recursive: true });
// Without CLOUD_FEED_KEY a random key is used, so no client key is accepted.
if (!process.env.CLOUD_FEED_KEY) console.log('CLOUD_FEED_KEY is not set: the cloud feed accepts no key');
const cloudFeed = fieldAtlas({ key: process.env.CLOUD_FEED_KEY || crypto.randomBytes(24).toString('hex'), dataDir: cloudDir,
  origin: 'https://cloud-feed.example' });

const hosts = {
  'eddn.edcd.io': eddn, 'www.edsm.net': edsm, 'inara.cz': inara, 'edastro.com': edastro,
  'us-central1-canonn-api-236217.cloudfunctions.net': canonn, 'solo-updates.example': solo,
};
async function route(req, res) {
  const host = String(req.headers.host || '').replace(/:\d+$/, '').toLowerCase();
  res.on('finish', () => console.log(new Date().toISOString(), host, req.method, req.url, res.statusCode));
  try {
    if (host === 'cloud-feed.example') return await cloudFeed(req, res);
    if (!hosts[host]) return send(res, 421, 'Unknown host\n', 'text/plain; charset=utf-8');
    await hosts[host](req, res, new URL(req.url, 'https://' + host));
  } catch (e) {
    if (!e.status) console.error(e);
    if (!res.headersSent) send(res, e.status || 500, (e.status ? e.message : 'Internal error') + '\n', 'text/plain; charset=utf-8');
  }
}

const tls = { cert: fs.readFileSync(path.join(certDir, 'cert.pem')), key: fs.readFileSync(path.join(certDir, 'key.pem')) };
for (const port of [443, 4430])
  https.createServer(tls, route).listen(port, '127.0.0.1', () => console.log('services stand-in on https://127.0.0.1:' + port));
