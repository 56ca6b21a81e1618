// Stand-in server for the outside services that the worker talks to and that can't be had here:
//  - the WhatsApp gateway: its socket.io events ("connection", "message"), sends, media downloads
//    and group metadata;
//  - the web app's upload API: stores files in memory, serves them under file/ and upload/, and
//    refuses past a storage limit;
//  - the chatbot engine: sign-in and per-contact conversation.
// For tests and tries: POST /stub/emit {event, data} emits to the connected workers, POST
// /stub/group {id, subject, desc} makes a group known, GET /stub/sent lists the sends taken.
// Options (environment): STUB_PORT, STUB_ACCOUNT_ID, STUB_USER_ID, STUB_USER_NAME,
// STUB_STORAGE_LIMIT (bytes), STUB_BOT_USERNAME, STUB_BOT_PASSWORD.
const http = require('http');
const crypto = require('crypto');
const { Server } = require('socket.io');

const env = process.env;
const port = Number(env.STUB_PORT || 3100);
const account = { id: env.STUB_ACCOUNT_ID || '1', user: { id: env.STUB_USER_ID || '6280000000001:7@s.whatsapp.net', name: env.STUB_USER_NAME || 'Local Shop' } };
const storageLimit = Number(env.STUB_STORAGE_LIMIT || 1048576);
const bot = { username: env.STUB_BOT_USERNAME || 'bot@local', password: env.STUB_BOT_PASSWORD || 'bot-secret' };

const sent = [];
const groups = {};
const files = new Map();
const tokens = new Set();
let stored = 0;

const mediaKinds = ['imageMessage', 'videoMessage', 'documentMessage', 'stickerMessage', 'audioMessage'];
const extensions = { 'image/jpeg': 'jpg', 'image/png': 'png', 'video/mp4': 'mp4', 'application/pdf': 'pdf', 'audio/ogg': 'ogg' };

function send(res, status, body, type = 'application/json') {
  res.writeHead(status, { 'Content-Type': type });
  res.end(type === 'application/json' ? JSON.stringify(body) : body);
}

function readJson(req) {
  return new Promise((resolve, reject) => {
    const chunks = [];
    req.on('data', (c) => chunks.push(c));
    req.on('end', () => {
      try { resolve(chunks.length ? JSON.parse(Buffer.concat(chunks).toString()) : {}); } catch (e) { reject(e); }
    });
  });
}

async function fetchBytes(url) {
  const response = await fetch(url);
  if (!response.ok) throw new Error(`${url} answered ${response.status}`);
  return { bytes: Buffer.from(await response.arrayBuffer()), mimetype: (response.headers.get('content-type') || '').split(';')[0] };
}

function jidOf(to) {
  return to.includes('@') ? to : `${to}@s.whatsapp.net`;
}

// The gateway echoes every send as a message from the account, as WhatsApp does.
function echoOf(s) {
  const message = {};
  let messageType = 'conversation';
  if (s.type === 'text') message.conversation = s.message;
  else {
    messageType = s.type === 'image' ? 'imageMessage' : s.type === 'video' ? 'videoMessage' : 'documentMessage';
    message[messageType] = { url: s.message, caption: s.caption || null, mimetype: s.mimetype };
    if (messageType === 'documentMessage') message[messageType].fileName = (s.filename || 'file').endsWith(`.${s.type}`) ? s.filename : `${s.filename || 'file'}.${s.type}`;
  }
  const jid = jidOf(s.to);
  return { id: jid, messageType, pushName: account.user.name, key: { id: s.key, remoteJid: jid, fromMe: true, participant: null }, message };
}

const routes = {
  'POST /stub/emit': async (req, res, body) => {
    io.emit(body.event, body.data);
    send(res, 200, { emitted: io.engine.clientsCount });
  },
  'POST /stub/group': async (req, res, body) => {
    groups[body.id] = { id: body.id, subject: body.subject, desc: body.desc };
    send(res, 200, groups[body.id]);
  },
  'GET /stub/sent': async (req, res) => send(res, 200, sent),

  'POST /api/send': async (req, res, body) => {
    const to = String(body.to || '');
    if (!/^\d+(@s\.whatsapp\.net)?$/.test(to) && !/^[\d-]+@g\.us$/.test(to))
      return send(res, 400, { status: false, message: `Recipient ${to} is neither a phone number nor a group` });
    const s = { ...body, key: crypto.randomBytes(10).toString('hex').toUpperCase(), at: new Date().toISOString() };
    if (body.type !== 'text') {
      try { s.mimetype = (await fetchBytes(body.message)).mimetype; } catch (e) {
        return send(res, 400, { status: false, message: `Cannot fetch ${body.message}: ${e.message}` });
      }
    }
    sent.push(s);
    send(res, 200, { status: true, key: { id: s.key, remoteJid: jidOf(to) } });
    io.emit('message', echoOf(s));
  },
  'POST /api/media': async (req, res, body) => {
    const part = mediaKinds.map((k) => body.message && body.message.message && body.message.message[k]).find((m) => m && m.url);
    if (!part) return send(res, 422, { message: 'Media is not available' });
    try {
      const media = await fetchBytes(part.url);
      send(res, 200, { base64: media.bytes.toString('base64'), mimetype: part.mimetype || media.mimetype });
    } catch (e) {
      send(res, 422, { message: e.message });
    }
  },
  'GET /api/group': async (req, res, body, url) => {
    const group = groups[url.searchParams.get('jid')];
    if (!group) return send(res, 404, { message: 'Not a known group' });
    send(res, 200, { data: group });
  },

  'POST /Inbox/UploadFile/ConvertBase64ToFile': async (req, res, body) => {
    if (!body.Base64) return send(res, 200, '', 'text/plain');
    const bytes = Buffer.from(body.Base64, 'base64');
    if (stored + bytes.length > storageLimit)
      return send(res, 400, { message: 'Your storage reached limit. Upgrade your storage limit to upload new Files' });
    stored += bytes.length;
    const ext = extensions[body.MimeType] || (body.Name && body.Name.includes('.') ? body.Name.split('.').pop() : 'bin');
    const name = `${Date.now()}-${crypto.randomBytes(4).toString('hex')}.${ext}`;
    files.set(name, { bytes, mimetype: body.MimeType || 'application/octet-stream' });
    send(res, 200, { Filename: name, OriginalName: body.Name || name, FileSize: `${Math.ceil(bytes.length / 1024)} KB` });
  },

  'POST /api/v1/auth/login/basic/default': async (req, res, body) => {
    if (body.email !== bot.username || body.password !== bot.password)
      return send(res, 401, { message: 'Wrong username or password' });
    const jwt = crypto.randomBytes(16).toString('hex');
    tokens.add(jwt);
    send(res, 200, { status: 'success', payload: { jwt } });
  },
};

const server = http.createServer(async (req, res) => {
  const url = new URL(req.url, `http://${req.headers.host}`);
  try {
    const body = req.method === 'POST' ? await readJson(req) : {};
    let route = routes[`${req.method} ${url.pathname}`];
    const file = url.pathname.match(/^\/(file|upload)\/([^/]+)$/);
    const converse = url.pathname.match(/^\/api\/v1\/bots\/([^/]+)\/converse\/([^/]+)\/secured$/);
    if (route) return await route(req, res, body, url);
    if (req.method === 'GET' && file && files.has(file[2])) {
      const f = files.get(file[2]);
      return send(res, 200, f.bytes, f.mimetype);
    }
    if (req.method === 'POST' && converse) {
      if (!tokens.has((req.headers.authorization || '').replace('Bearer ', '')))
        return send(res, 401, { message: 'Unauthorized' });
      const text = String(body.text || '');
      return send(res, 200, { responses: [{ type: 'text', text: `${decodeURIComponent(converse[1])} got your ${text.split(/\s+/).length}-word message: ${text}` }] });
    }
    send(res, 404, { message: 'Not found' });
  } catch (e) {
    send(res, 500, { message: e.message });
  }
});

const io = new Server(server);
io.on('connection', (socket) => socket.emit('connection', account));

server.listen(port, '127.0.0.1', () => console.log(`stub listening on 127.0.0.1:${port}`));
