// A STAND-IN for the real central server, which is not part of this project.
// It lets the agent's own code run end to end on 127.0.0.1 (and no other address):
// it approves the agent, hands it one task from a JSON file, acknowledges every event
// the agent sends, prints each one as a JSON line on stdout, and answers the agent's
// requests from small in-memory state. Notes about the stand-in itself go to stderr.
//
// Usage:
//   node server.js --port 5055 [--task task.json] [--token T] [--vault vault.json]
//                  [--triggers triggers.json] [--delay MS] [--exit-on-complete]
//   --port N            port on 127.0.0.1 (0 picks a free one; the chosen port is printed on stderr)
//   --task FILE         the task:execute payload (executionId, taskName, commands, optional
//                       inputs, tasks, globals, variableSyntax, ...); executionId is generated and
//                       taskName defaults to the file's name when they are missing
//   --token T           refuse connections whose handshake auth.token is not T
//   --vault FILE        credentials: {"name": {"username": "...", "password": "..."}} or, per
//                       vault, {"vault": {"name": {...}}}; a mail trigger's credential is the
//                       entry named "trigger:<id>"
//   --triggers FILE     sent as triggers:sync on connect: [{id, type, name, config}] or {triggers: [...]}
//   --delay MS          wait this long after a connection before sending task:execute (default 1000)
//   --exit-on-complete  exit with code 0 once task:complete has been received and acknowledged
//
// The two requests whose agent-side classes (ServerCredentialProvider, ServerAiClient) are
// written against this stand-in; every ack is the first and only ack argument:
//
//   credential:request  {executionId, vault, name}
//     ack {ok: true, username, password}
//      or {ok: false, reason, error}           (reason and error hold the same text)
//
//   ai:request  {executionId, action, prompt, instructions, fields: [{name, type, columns?}],
//                categories: [string], text, source, picture: {contentType, data(base64)} | null,
//                morePictures: [{contentType, data}], timeoutSeconds}
//     ack {ok: true, answer: {model, value, standIn: true}}     (AiAnswer: Model, Value)
//      or {ok: false, reason, error}
//     value by action, built from the request only (no model is asked):
//       ask      -> "Stand-in answer (no AI model was asked): <prompt>"
//       extract  -> {<field>: text "stand-in <field>", number 0, date "2000-01-01",
//                    boolean false, list [], table(...) []}
//       classify -> {Label: <first category>, Confidence: 1 / <number of categories>}
//
// The stand-in never emits agent:wake: the agent would answer it with a broadcast to
// 255.255.255.255, and everything here stays on 127.0.0.1.
//
// Standard input drives the other server-to-agent events (cancel, pause, debug, listings,
// exploration, ...) as a test or a person needs them: each line {"emit": EVENT, "data": {...}}
// is sent to every connected agent, and the agent's ack is printed as the event "ack:EVENT".
// agent:wake is refused there too.

'use strict';

const fs = require('node:fs');
const path = require('node:path');
const http = require('node:http');
const crypto = require('node:crypto');
const { Server } = require('socket.io');

// ---- command line -------------------------------------------------------------------------

function readArgs(argv) {
  const options = { port: null, task: null, token: null, vault: null, triggers: null, delay: 1000, exitOnComplete: false };
  for (let i = 0; i < argv.length; i++) {
    const arg = argv[i];
    const value = () => {
      if (i + 1 >= argv.length) fail(`${arg} needs a value`);
      return argv[++i];
    };
    switch (arg) {
      case '--port': options.port = Number(value()); break;
      case '--task': options.task = value(); break;
      case '--token': options.token = value(); break;
      case '--vault': options.vault = value(); break;
      case '--triggers': options.triggers = value(); break;
      case '--delay': options.delay = Number(value()); break;
      case '--exit-on-complete': options.exitOnComplete = true; break;
      default: fail(`unknown argument ${arg}`);
    }
  }
  if (!Number.isInteger(options.port) || options.port < 0 || options.port > 65535) fail('--port N is required');
  if (!Number.isFinite(options.delay) || options.delay < 0) fail('--delay must be a number of milliseconds');
  return options;
}

function fail(message) {
  process.stderr.write(`stand-in server: ${message}\n` +
    'usage: node server.js --port N [--task FILE] [--token T] [--vault FILE] [--triggers FILE] [--delay MS] [--exit-on-complete]\n');
  process.exit(2);
}

function readJson(file) {
  try { return JSON.parse(fs.readFileSync(file, 'utf8')); }
  catch (e) { fail(`cannot read ${file}: ${e.message}`); }
}

const options = readArgs(process.argv.slice(2));
const task = options.task ? readJson(options.task) : null;
const vault = options.vault ? readJson(options.vault) : {};
const triggers = options.triggers ? readJson(options.triggers) : null;
if (task && (typeof task !== 'object' || task.commands === undefined)) fail(`${options.task} must be an object with "commands"`);

function note(text) { process.stderr.write(`stand-in server: ${text}\n`); }
function print(event, data) { process.stdout.write(JSON.stringify({ event, data }) + '\n'); }

// ---- the task ------------------------------------------------------------------------------

// The agent reads executionId and taskName with GetString and each global's name, type and
// value as strings, so those are filled in or turned into text rather than failing the run.
function taskPayload(executionId) {
  const payload = { ...task };
  payload.executionId = executionId || task.executionId || crypto.randomUUID();
  if (typeof payload.taskName !== 'string') payload.taskName = path.basename(options.task, path.extname(options.task));
  if (Array.isArray(payload.globals)) {
    payload.globals = payload.globals.map(g => ({
      ...g,
      type: typeof g.type === 'string' ? g.type : 'string',
      value: typeof g.value === 'string' ? g.value : JSON.stringify(g.value ?? ''),
    }));
  }
  return payload;
}

let taskDelivered = false; // the file's task goes out until one agent accepts it

function sendTask(socket, payload, then) {
  socket.timeout(30000).emit('task:execute', payload, (err, reply) => {
    if (err) note(`task:execute ${payload.executionId} got no answer`);
    else note(`task:execute ${payload.executionId} answered ${JSON.stringify(reply)}`);
    if (then) then(!err && reply && reply.ok === true);
  });
}

// ---- in-memory state for the requests -----------------------------------------------------

const queues = new Map();   // queue name -> [item]
const items = new Map();    // item id -> item
const humanTasks = new Map();
let nextQueueItem = 1;
let nextHumanTask = 1;
const MaxAttempts = 3;      // a failed item that may be retried goes back until its third attempt

function itemOut(item) {
  return { id: item.id, reference: item.reference, data: item.data, attempt: item.attempt,
    priority: item.priority, status: item.status, dueAt: item.dueAt };
}

function queueRequest(r) {
  switch (r.operation) {
    case 'add': {
      const list = queues.get(r.queue) || [];
      queues.set(r.queue, list);
      // A reference already in the queue gives that item back instead of a second one.
      const same = r.reference ? list.find(item => item.reference === r.reference) : null;
      if (same) return { ok: true, id: same.id, added: false };
      const item = { id: String(nextQueueItem++), queue: r.queue, reference: r.reference ?? null, data: r.data ?? null,
        attempt: 0, priority: Number(r.priority) || 0, status: 'New', dueAt: r.dueAt ?? null, order: items.size };
      list.push(item);
      items.set(item.id, item);
      return { ok: true, id: item.id, added: true };
    }
    case 'next': {
      // Highest priority first, then the oldest; an item due later waits.
      const now = Date.now();
      const ready = (queues.get(r.queue) || [])
        .filter(item => item.status === 'New' && (!item.dueAt || Date.parse(item.dueAt) <= now))
        .sort((a, b) => b.priority - a.priority || a.order - b.order);
      if (ready.length === 0) return { ok: true, item: null };
      const item = ready[0];
      item.status = 'InProgress';
      item.attempt += 1;
      return { ok: true, item: itemOut(item) };
    }
    case 'complete': {
      const item = items.get(r.itemId);
      if (!item) return { ok: false, reason: `No queue item ${r.itemId}` };
      item.status = 'Completed';
      item.result = r.result ?? null;
      return { ok: true };
    }
    case 'fail': {
      const item = items.get(r.itemId);
      if (!item) return { ok: false, reason: `No queue item ${r.itemId}` };
      const retried = r.allowRetry === true && item.attempt < MaxAttempts;
      item.status = retried ? 'New' : 'Failed';
      item.reason = r.reason ?? null;
      if (retried && r.dueAt) item.dueAt = r.dueAt;
      return { ok: true, retried };
    }
    case 'count': {
      const list = queues.get(r.queue) || [];
      return { ok: true, count: r.status ? list.filter(item => item.status === r.status).length : list.length };
    }
    default:
      return { ok: false, reason: `Unknown queue operation ${r.operation}` };
  }
}

// "Name, Amount:number" -> [{name, type}]; a field without a type is text.
function parseFields(text) {
  return String(text || '').split(',').map(s => s.trim()).filter(Boolean).map(piece => {
    const at = piece.indexOf(':');
    return at < 0 ? { name: piece, type: 'text' } : { name: piece.slice(0, at).trim(), type: piece.slice(at + 1).trim() || 'text' };
  });
}

function humanTaskOut(t) {
  return { id: t.id, title: t.title, status: t.status, outcome: t.outcome, completedBy: t.completedBy,
    completedAt: t.completedAt, fields: t.fields, result: t.result };
}

// Nobody sits at the stand-in's inbox: a task is created Open, and the first "get" finds it
// answered with the first outcome and the values it was created with, so ask and wait finish.
function humanTaskRequest(r) {
  if (r.action === 'create') {
    const t = { id: nextHumanTask++, title: r.title ?? '', status: 'Open', outcome: null, completedBy: null,
      completedAt: null, fields: parseFields(r.fields), result: null,
      outcomes: Array.isArray(r.outcomes) && r.outcomes.length ? r.outcomes : ['Done'],
      values: r.values && typeof r.values === 'object' ? r.values : {} };
    humanTasks.set(t.id, t);
    return { ok: true, task: humanTaskOut(t) };
  }
  const t = humanTasks.get(Number(r.id));
  if (!t) return { ok: false, reason: `No human task ${r.id}` };
  if (r.action === 'get') {
    if (t.status === 'Open') {
      t.status = 'Completed';
      t.outcome = t.outcomes[0];
      t.completedBy = 'stand-in server';
      t.completedAt = new Date().toISOString();
      t.result = t.values;
    }
    return { ok: true, task: humanTaskOut(t) };
  }
  if (r.action === 'cancel') {
    if (t.status === 'Open') t.status = 'Cancelled';
    return { ok: true, task: humanTaskOut(t) };
  }
  return { ok: false, reason: `Unknown human task action ${r.action}` };
}

function isCredential(entry) {
  return entry && typeof entry === 'object' && (typeof entry.username === 'string' || typeof entry.password === 'string');
}

// A credential in the named vault wins over one of the same name at the top of the file.
function findCredential(vaultName, name) {
  const inVault = vaultName && vault[vaultName] && !isCredential(vault[vaultName]) ? vault[vaultName][name] : undefined;
  const found = isCredential(inVault) ? inVault : vault[name];
  return isCredential(found) ? { username: found.username ?? '', password: found.password ?? '' } : null;
}

function credentialReply(found, what) {
  if (found) return { ok: true, username: found.username, password: found.password };
  const reason = `The stand-in server's vault has no credential ${what}`;
  return { ok: false, reason, error: reason };
}

function aiValue(r) {
  const action = String(r.action || '').toLowerCase();
  if (action === 'extract') {
    const stand = { number: 0, date: '2000-01-01', boolean: false, list: [] };
    const value = {};
    for (const field of Array.isArray(r.fields) ? r.fields : []) {
      const type = String(field.type || 'text');
      value[field.name] = type.startsWith('table') ? [] : type in stand ? stand[type] : `stand-in ${field.name}`;
    }
    return value;
  }
  if (action === 'classify') {
    const categories = Array.isArray(r.categories) ? r.categories : [];
    // The stand-in knows nothing, so every category is equally likely and the first is named.
    return { Label: categories[0] ?? '', Confidence: categories.length ? 1 / categories.length : 0 };
  }
  return `Stand-in answer (no AI model was asked): ${r.prompt ?? r.text ?? ''}`;
}

// trigger:fire starts the task file again as a new run, as a real server starts a trigger's task.
function triggerFire(socket, r) {
  if (!task) {
    const reason = 'The stand-in server has no task to start (give it --task)';
    return { ok: false, status: 'Failed', reason };
  }
  const payload = taskPayload(crypto.randomUUID());
  sendTask(socket, payload);
  return { ok: true, status: 'Started', executionId: payload.executionId };
}

// Each request event -> its answer; every other event is acknowledged with {ok: true}.
const answers = {
  'queue:request': (socket, r) => queueRequest(r),
  'humantask:request': (socket, r) => humanTaskRequest(r),
  // The stand-in runs no other tasks, so a stop, pause or resume of another task finds none.
  'task:control': () => ({ ok: true, count: 0 }),
  'mail:send': () => ({ ok: true, server: 'the stand-in server (mail printed, not sent)' }),
  'credential:request': (socket, r) => credentialReply(findCredential(r.vault, r.name), `'${r.name}'${r.vault ? ` in vault '${r.vault}'` : ''}`),
  'ai:request': (socket, r) => ({ ok: true, answer: { model: 'stand-in (no AI model)', value: aiValue(r), standIn: true } }),
  'trigger:fire': (socket, r) => triggerFire(socket, r),
  'trigger:credential': (socket, r) => credentialReply(findCredential(null, `trigger:${r.triggerId}`), `'trigger:${r.triggerId}'`),
};

// ---- HTTP ----------------------------------------------------------------------------------

function sendJson(res, status, body) {
  res.writeHead(status, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify(body));
}

const httpServer = http.createServer((req, res) => {
  const url = new URL(req.url, 'http://127.0.0.1');
  if (req.method === 'GET' && url.pathname === '/api/setup/status') {
    // The service host's open-browser mode waits only for a success status here.
    return sendJson(res, 200, { ready: true, standIn: true });
  }
  if (req.method === 'GET' && url.pathname === '/api/agents/update') {
    // The updater installs only when autoUpdate is true and an installer is named.
    return sendJson(res, 200, { autoUpdate: false, installer: null });
  }
  sendJson(res, 404, { error: 'not found', standIn: true });
});

// ---- Socket.IO -----------------------------------------------------------------------------

const io = new Server(httpServer, {
  path: '/socket.io/',
  // Attachments (mail, human tasks, pictures for the AI) travel inline as base64.
  maxHttpBufferSize: 50 * 1024 * 1024,
});
const agents = io.of('/agents');

agents.use((socket, next) => {
  const auth = socket.handshake.auth || {};
  if (options.token !== null && auth.token !== options.token) {
    note(`refused ${auth.name ?? '?'} (${auth.machineKey ?? '?'}): wrong or missing registration token`);
    return next(new Error('Invalid registration token'));
  }
  next();
});

agents.on('connection', socket => {
  const auth = socket.handshake.auth || {};
  note(`agent connected: ${auth.name ?? '?'} on ${auth.machineName ?? '?'} (machineKey ${auth.machineKey ?? '?'}, ` +
    `version ${auth.agentVersion ?? '?'}, capabilities ${JSON.stringify(auth.capabilities ?? [])})`);
  socket.on('disconnect', reason => note(`agent disconnected: ${reason}`));

  socket.emit('agent:approval', { status: 'Approved' });
  if (triggers) socket.emit('triggers:sync', Array.isArray(triggers) ? { triggers } : triggers);

  if (task && !taskDelivered) {
    setTimeout(() => {
      if (socket.connected && !taskDelivered) sendTask(socket, taskPayload(), ok => { if (ok) taskDelivered = true; });
    }, options.delay);
  }

  socket.onAny((event, ...args) => {
    const ack = typeof args[args.length - 1] === 'function' ? args.pop() : null;
    const data = args.length <= 1 ? args[0] ?? null : args;
    print(event, data);
    let reply = { ok: true };
    if (answers[event]) {
      try { reply = answers[event](socket, data || {}); }
      catch (e) { reply = { ok: false, reason: e.message, error: e.message }; }
    }
    if (ack) ack(reply);
    if (event === 'task:complete' && options.exitOnComplete) {
      // Give the ack a moment to leave before the process ends.
      setTimeout(() => process.exit(0), 200);
    }
  });
});

// ---- standard input: server-to-agent events on request ------------------------------------

require('node:readline').createInterface({ input: process.stdin }).on('line', line => {
  if (!line.trim()) return;
  let request;
  try { request = JSON.parse(line); } catch (e) { return note(`stdin: not JSON: ${e.message}`); }
  if (typeof request.emit !== 'string' || request.emit === 'agent:wake') return note(`stdin: cannot emit ${request.emit}`);
  for (const socket of agents.sockets.values()) {
    socket.timeout(30000).emit(request.emit, request.data ?? {}, (err, reply) =>
      print(`ack:${request.emit}`, err ? { error: 'no answer' } : reply ?? null));
  }
});

httpServer.listen(options.port, '127.0.0.1', () => {
  note(`listening on http://127.0.0.1:${httpServer.address().port} (Socket.IO namespace /agents)`);
});
