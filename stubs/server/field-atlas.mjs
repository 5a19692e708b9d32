// Stand-in for the Field Atlas web server (the /api/journal-upload and /api/companion endpoints
// the uploader, hub and overlays call). It keeps everything it receives under dataDir and answers
// from those files: uploaded journals, live companion events, the auto-update choice, update
// requests and third-party settings/reports. Localhost use only.
import fs from 'node:fs';
import path from 'node:path';

export const CONSENT = '2026-10-30-solo';
const GOALS = ['balanced', 'credits', 'discoveries', 'region', 'quick'];
const MAPPING_CLASSES = ['Earthlike body', 'Water world', 'Ammonia world'];
const PREFERENCE_STRINGS = ['revision', 'since', 'apiKey', 'commanderName', 'historyId'];
const PREFERENCE_BOOLS = ['enabled', 'station', 'exploration'];

class HttpError extends Error {
  constructor(status, message) { super(message); this.status = status; }
}

function send(res, status, body, type = 'application/json; charset=utf-8') {
  const text = typeof body === 'string' ? body : JSON.stringify(body);
  res.writeHead(status, { 'Content-Type': type, 'Cache-Control': 'no-store' });
  res.end(text);
}

export function readBody(req, limit = 80 * 1024 * 1024) {
  return new Promise((resolve, reject) => {
    const chunks = []; let size = 0;
    req.on('data', chunk => {
      size += chunk.length;
      if (size > limit) { reject(new HttpError(413, 'Request body too large.')); req.destroy(); return; }
      chunks.push(chunk);
    });
    req.on('end', () => resolve(Buffer.concat(chunks).toString('utf8')));
    req.on('error', reject);
  });
}

export function parseJson(text, what) {
  try { return JSON.parse(text); } catch { throw new HttpError(400, what + ' is not valid JSON.'); }
}

function isObject(value) { return value !== null && typeof value === 'object' && !Array.isArray(value); }

export function readJson(file, fallback) {
  if (!fs.existsSync(file)) return fallback;
  return JSON.parse(fs.readFileSync(file, 'utf8'));
}

export function saveJson(file, value) {
  fs.writeFileSync(file + '.tmp', JSON.stringify(value, null, 2));
  fs.renameSync(file + '.tmp', file);
}

// Splits an ndjson body into its non-blank lines; every line must be a JSON object with an event
// name. The raw text of each line is kept so large integers such as SystemAddress stay exact.
function ndjson(text) {
  const lines = [];
  text.replace(/^\uFEFF/, '').split('\n').forEach((raw, index) => {
    const line = raw.replace(/\r$/, '').trim();
    if (!line) return;
    let value;
    try { value = JSON.parse(line); } catch { throw new HttpError(400, 'Line ' + (index + 1) + ' is not valid JSON.'); }
    if (!isObject(value) || typeof value.event !== 'string' || !value.event)
      throw new HttpError(400, 'Line ' + (index + 1) + ' is not a journal event.');
    lines.push(line);
  });
  if (lines.length === 0) throw new HttpError(400, 'No journal lines received.');
  return lines;
}

function requireNdjson(req) {
  if (!/^application\/x-ndjson\b/i.test(req.headers['content-type'] || ''))
    throw new HttpError(415, 'Send journal lines as application/x-ndjson.');
}

// The exact digits of SystemAddress from the raw line (JSON.parse would round past 2^53).
function address(line, event) {
  const match = /"SystemAddress"\s*:\s*(\d+)/.exec(line);
  return match ? match[1] : event.SystemAddress !== undefined ? String(event.SystemAddress) : null;
}

// Replays the stored live events and returns the current commander, system and bodies.
export function replay(lines) {
  let commander = '';
  const places = {};                 // commander name (lower case) -> { system, address }
  const bodies = new Map();          // "address:id" -> body
  let order = 0;
  const body = (addr, id) => {
    const key = addr + ':' + id;
    if (!bodies.has(key)) bodies.set(key, { id, address: addr, order: order++, name: '', scanned: false,
      bioSignals: 0, analysed: new Set(), mapped: false, distance: null, gravity: null });
    return bodies.get(key);
  };
  for (const line of lines) {
    let e;
    try { e = JSON.parse(line); } catch { continue; }
    const kind = e.event;
    if (kind === 'Commander' || kind === 'LoadGame') {
      const name = e.Name || e.Commander || '';
      if (name) commander = name;
      continue;
    }
    const place = places[commander.toLowerCase()] || (places[commander.toLowerCase()] = { system: '', address: '' });
    if (kind === 'Location' || kind === 'FSDJump' || kind === 'CarrierJump') {
      place.system = String(e.StarSystem || ''); place.address = address(line, e) || '';
      continue;
    }
    const addr = address(line, e) || place.address;
    const id = kind === 'ScanOrganic' ? e.Body : e.BodyID;
    if (!addr || !Number.isInteger(id) || id < 0) continue;
    if (kind === 'Scan') {
      const b = body(addr, id);
      b.scanned = true;
      if (typeof e.BodyName === 'string') b.name = e.BodyName;
      if (typeof e.DistanceFromArrivalLS === 'number') b.distance = e.DistanceFromArrivalLS;
      if (typeof e.SurfaceGravity === 'number') b.gravity = Math.round(e.SurfaceGravity / 9.80665 * 1000) / 1000;
      b.planetClass = e.PlanetClass || ''; b.starType = e.StarType || '';
      b.terraformable = e.TerraformState === 'Terraformable' || e.TerraformState === 'Terraformed';
      b.wasDiscovered = e.WasDiscovered !== false; b.wasMapped = e.WasMapped !== false;
    } else if (kind === 'SAASignalsFound' || kind === 'FSSBodySignals') {
      const b = body(addr, id);
      if (typeof e.BodyName === 'string') b.name = e.BodyName;
      for (const signal of Array.isArray(e.Signals) ? e.Signals : [])
        if (isObject(signal) && String(signal.Type || '').includes('Biological') && Number.isFinite(signal.Count))
          b.bioSignals = signal.Count;
    } else if (kind === 'SAAScanComplete') {
      body(addr, id).mapped = true;
    } else if (kind === 'ScanOrganic') {
      if (e.ScanType === 'Analyse' && e.Species) body(addr, id).analysed.add(String(e.Species));
    }
  }
  const place = places[commander.toLowerCase()] || { system: '', address: '' };
  return { commander, system: place.system, address: place.address,
    bodies: [...bodies.values()].filter(b => b.scanned && b.address === place.address) };
}

function mappingValueRank(b) {
  return b.planetClass === 'Earthlike body' ? 3 : b.planetClass === 'Ammonia world' ? 2
    : b.planetClass === 'Water world' ? 2 : b.terraformable ? 1 : 0;
}

export function summary(lines, goal) {
  const state = replay(lines);
  const rows = state.bodies.map(b => {
    const worth = MAPPING_CLASSES.includes(b.planetClass) || b.terraformable;
    const reasons = [];
    const remaining = b.bioSignals - b.analysed.size;
    if (remaining > 0) reasons.push(remaining + ' of ' + b.bioSignals + ' biological signal' + (b.bioSignals === 1 ? '' : 's') + ' unfinished');
    if (worth && !b.mapped) reasons.push('Worth mapping: ' + (b.terraformable ? 'terraformable ' : '') + (b.planetClass || 'body').toLowerCase());
    if (!b.wasDiscovered) reasons.push('Undiscovered');
    return { row: { id: b.id, name: b.name, bioSignals: b.bioSignals, bioComplete: b.bioSignals > 0 && remaining <= 0,
      mapped: b.mapped, mapping: worth && !b.mapped, distance: b.distance, gravity: b.gravity, reason: reasons.join(' · ') },
      body: b, remaining, open: remaining > 0 || (worth && !b.mapped) };
  });
  const far = x => x.body.distance === null ? Infinity : x.body.distance;
  const byDistance = (a, b) => far(a) - far(b);
  const sorters = {
    quick: byDistance,
    region: byDistance,
    balanced: (a, b) => (b.remaining > 0 && b.row.mapping) - (a.remaining > 0 && a.row.mapping) || byDistance(a, b),
    credits: (a, b) => (b.row.mapping ? mappingValueRank(b.body) : 0) - (a.row.mapping ? mappingValueRank(a.body) : 0)
      || b.remaining - a.remaining || byDistance(a, b),
    discoveries: (a, b) => (a.body.wasDiscovered - b.body.wasDiscovered) || (a.body.wasMapped - b.body.wasMapped) || byDistance(a, b),
  };
  const targets = rows.filter(x => x.open).sort(sorters[goal]).map(x => x.row);
  return { version: 1, commander: state.commander, system: state.system, systemAddress: state.address, goal,
    targets, rows: rows.map(x => x.row) };
}

function escapeHtml(text) {
  return String(text).replace(/[&<>"']/g, c => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;', "'": '&#39;' }[c]));
}

export function fieldAtlas({ key, dataDir, origin }) {
  const journals = path.join(dataDir, 'journals');
  fs.mkdirSync(journals, { recursive: true });
  const liveFile = path.join(dataDir, 'live-events.ndjson');
  const autoUpdateFile = path.join(dataDir, 'auto-update.json');
  const updateRequestFile = path.join(dataDir, 'update-request.json');
  const thirdPartyFile = path.join(dataDir, 'third-party.json');
  const reportsFile = path.join(dataDir, 'third-party-reports.json');
  const username = process.env.FIELD_ATLAS_USERNAME || 'commander';
  if (!/^[a-z0-9][a-z0-9_.-]{2,39}$/.test(username)) throw new Error('FIELD_ATLAS_USERNAME must match [a-z0-9][a-z0-9_.-]{2,39}.');
  let client = null;   // last connection check: state and version headers, time
  const liveLines = () => fs.existsSync(liveFile) ? fs.readFileSync(liveFile, 'utf8').split('\n').filter(l => l.trim()) : [];

  function autoUpdateReply() {
    const saved = readJson(autoUpdateFile, { enabled: false });
    return { ok: true, autoUpdateEnabled: saved.enabled === true, updateConsentVersion: CONSENT };
  }

  function thirdParty() {
    let file;
    try { file = readJson(thirdPartyFile, {}); } catch { throw new HttpError(500, 'third-party.json is not valid JSON.'); }
    if (!isObject(file)) throw new HttpError(500, 'third-party.json must hold an object of services.');
    const services = {};
    for (const [name, value] of Object.entries(file)) {
      if (!isObject(value)) throw new HttpError(500, 'third-party.json: ' + name + ' must be an object.');
      const preference = {};
      for (const field of PREFERENCE_STRINGS) {
        if (value[field] !== undefined && typeof value[field] !== 'string') throw new HttpError(500, 'third-party.json: ' + name + '.' + field + ' must be a string.');
        preference[field] = value[field] || '';
      }
      for (const field of PREFERENCE_BOOLS) {
        if (value[field] !== undefined && typeof value[field] !== 'boolean') throw new HttpError(500, 'third-party.json: ' + name + '.' + field + ' must be true or false.');
        preference[field] = value[field] === true;
      }
      services[name] = preference;
    }
    return services;
  }

  async function journalUpload(req, res, url) {
    const action = url.searchParams.get('action');
    if (action === 'auto-update') {
      if (req.method === 'POST') {
        const body = parseJson(await readBody(req, 16384), 'Request');
        if (!isObject(body) || typeof body.enabled !== 'boolean') throw new HttpError(400, 'enabled must be true or false.');
        if (body.enabled && body.updateConsentVersion !== CONSENT)
          throw new HttpError(400, 'Automatic updates need consent to update terms ' + CONSENT + '.');
        saveJson(autoUpdateFile, { enabled: body.enabled, updateConsentVersion: body.enabled ? CONSENT : null, changed: new Date().toISOString() });
      }
      return send(res, 200, autoUpdateReply());
    }
    if (action === 'update-client') {
      if (req.method === 'POST') {
        await readBody(req, 16384);
        saveJson(updateRequestFile, { requested: new Date().toISOString() });
        return send(res, 200, { ok: true });
      }
      const requested = fs.existsSync(updateRequestFile);
      if (requested) fs.unlinkSync(updateRequestFile);
      return send(res, 200, { ok: true, requested });
    }
    if (action === 'third-party') {
      if (req.method === 'POST') {
        const body = parseJson(await readBody(req, 1024 * 1024), 'Report');
        if (!isObject(body) || !isObject(body.services) || !Object.values(body.services).every(isObject))
          throw new HttpError(400, 'Send {"services":{"name":{...}}}.');
        saveJson(reportsFile, { received: new Date().toISOString(), services: body.services });
        return send(res, 200, { ok: true });
      }
      return send(res, 200, { ok: true, services: thirdParty() });
    }
    if (action !== null) throw new HttpError(400, 'Unknown action.');
    if (req.method === 'GET') {
      client = { state: req.headers['x-field-atlas-client-state'] || '', version: req.headers['x-field-atlas-version'] || '', at: new Date().toISOString() };
      return send(res, 200, { ok: true, serverVersion: 'stand-in 1.0.0', account: { username, homePath: '/#overview' } });
    }
    const name = url.searchParams.get('filename') || '';
    if (!/^Journal[A-Za-z0-9._-]*\.log$/i.test(name) || name.includes('..'))
      throw new HttpError(400, 'filename must be a journal file name such as Journal.2026-01-01T000000.01.log.');
    requireNdjson(req);
    const lines = ndjson(await readBody(req));
    fs.writeFileSync(path.join(journals, name), lines.join('\n') + '\n');
    return send(res, 200, { ok: true });
  }

  function overview(res) {
    const files = fs.readdirSync(journals).filter(f => f.endsWith('.log')).sort();
    const lines = liveLines();
    const state = replay(lines);
    const auto = autoUpdateReply();
    const rows = files.map(f => '<tr><td>' + escapeHtml(f) + '</td><td>'
      + fs.readFileSync(path.join(journals, f), 'utf8').split('\n').filter(l => l).length + '</td></tr>').join('');
    send(res, 200, '<!doctype html><html><head><meta charset="utf-8"><title>Field Atlas</title></head><body>'
      + '<h1 id="overview">Field Atlas overview</h1>'
      + '<p>Server: ' + escapeHtml(origin) + ' · account ' + escapeHtml(username) + '</p>'
      + '<p>Last client check: ' + (client ? escapeHtml(client.state + ' ' + client.version + ' at ' + client.at) : 'none yet') + '</p>'
      + '<h2>Uploaded journals (' + files.length + ')</h2>'
      + (files.length ? '<table><tr><th>File</th><th>Lines</th></tr>' + rows + '</table>' : '<p>None yet.</p>')
      + '<h2>Live companion feed</h2><p>' + lines.length + ' events received.</p>'
      + '<p>Commander: ' + escapeHtml(state.commander || 'unknown') + ' · current system: '
      + escapeHtml(state.system ? state.system + ' (' + state.address + ')' : 'unknown')
      + ' · ' + state.bodies.length + ' scanned bodies</p>'
      + '<h2>Updates</h2><p>Automatic updates ' + (auto.autoUpdateEnabled ? 'on' : 'off')
      + (fs.existsSync(updateRequestFile) ? ' · update requested' : '') + '</p>'
      + '</body></html>', 'text/html; charset=utf-8');
  }

  return async function handle(req, res) {
    try {
      const url = new URL(req.url, origin);
      if (url.pathname === '/' && req.method === 'GET') return overview(res);
      if (!url.pathname.startsWith('/api/')) throw new HttpError(404, 'Not found.');
      if ((req.headers.authorization || '') !== 'Bearer ' + key) throw new HttpError(401, 'Missing or wrong upload key.');
      if (req.method !== 'GET' && req.method !== 'POST') throw new HttpError(405, 'Method not allowed.');
      if (url.pathname === '/api/journal-upload') return await journalUpload(req, res, url);
      if (url.pathname === '/api/companion/live' && req.method === 'POST') {
        requireNdjson(req);
        const lines = ndjson(await readBody(req, 16 * 1024 * 1024));
        fs.appendFileSync(liveFile, lines.join('\n') + '\n');
        return send(res, 200, { ok: true });
      }
      if (url.pathname === '/api/companion/summary' && req.method === 'GET') {
        const goal = url.searchParams.get('goal') || 'balanced';
        if (!GOALS.includes(goal)) throw new HttpError(400, 'goal must be one of ' + GOALS.join(', ') + '.');
        return send(res, 200, summary(liveLines(), goal));
      }
      throw new HttpError(404, 'Not found.');
    } catch (error) {
      if (!(error instanceof HttpError)) console.error(error);
      if (!res.headersSent) send(res, error.status || 500, { error: error instanceof HttpError ? error.message : 'Server error.' });
    }
  };
}
