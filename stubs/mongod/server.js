// Stand-in for a MongoDB server, which cannot be had here. It speaks the wire protocol as the
// .NET driver uses it (a first handshake as OP_QUERY, then OP_MSG), on 127.0.0.1 at the port it is
// given (0: a free one, printed on start), and keeps its databases in memory. Query matching,
// update operators and aggregation stages are mingo's; BSON is the bson package's.
"use strict";
const net = require("net");
const { BSON, Long, ObjectId } = require("bson");
const mingo = require("mingo");

const OP_REPLY = 1, OP_QUERY = 2004, OP_MSG = 2013;
const TEXT_SCORE = "__textScore";
const databases = new Map(); // database name -> Map(collection name -> [BSON buffer])
const cursors = new Map(); // cursor id -> { ns, documents }
let nextCursorId = 1, nextRequestId = 1, nextConnectionId = 1;

function collection(db, name) {
  if (!databases.has(db)) databases.set(db, new Map());
  const collections = databases.get(db);
  if (!collections.has(name)) collections.set(name, []);
  return collections.get(name);
}
const load = (db, name) => collection(db, name).map((raw) => BSON.deserialize(raw));
const save = (db, name, documents) => databases.get(db).set(name, documents.map((d) => Buffer.from(BSON.serialize(d))));

// The top-level elements of a BSON document, with their byte ranges.
function* elements(buf) {
  let pos = 4;
  const end = buf.readInt32LE(0) - 1;
  while (pos < end) {
    const start = pos, type = buf[pos++];
    const nameEnd = buf.indexOf(0, pos);
    const name = buf.toString("utf8", pos, nameEnd);
    pos = nameEnd + 1;
    const valueStart = pos;
    pos += valueSize(buf, type, pos);
    yield { name, type, start, valueStart, end: pos };
  }
}

function valueSize(buf, type, pos) {
  switch (type) {
    case 1: case 9: case 17: case 18: return 8;
    case 2: case 13: case 14: return 4 + buf.readInt32LE(pos);
    case 3: case 4: case 15: return buf.readInt32LE(pos);
    case 5: return 5 + buf.readInt32LE(pos);
    case 6: case 10: case 127: case 255: return 0;
    case 7: return 12;
    case 8: return 1;
    case 11: return buf.indexOf(0, buf.indexOf(0, pos) + 1) + 1 - pos;
    case 12: return 16 + buf.readInt32LE(pos);
    case 16: return 4;
    case 19: return 16;
    default: throw new Error(`unknown BSON type ${type}`);
  }
}

const child = (buf, el) => buf.subarray(el.valueStart, el.end);

// An update document may name one operator several times; a server applies each of them, while a
// plain decode keeps only the last, so the operators are merged from the raw elements.
function readUpdate(raw) {
  const merged = {};
  for (const el of elements(raw)) {
    const single = Buffer.alloc(5 + el.end - el.start);
    single.writeInt32LE(single.length, 0);
    raw.copy(single, 4, el.start, el.end);
    const value = BSON.deserialize(single)[el.name];
    merged[el.name] = el.name.startsWith("$") && merged[el.name] ? { ...merged[el.name], ...value } : value;
  }
  return merged;
}

// The update statements as raw documents, from a document sequence or from the body's array.
function rawStatements(body, sequences) {
  if (sequences.updates) return sequences.updates;
  for (const el of elements(body)) {
    if (el.name === "updates") return [...elements(child(body, el))].map((item) => child(body, item));
  }
  return [];
}

// Takes $text out of a filter (top level or in a top-level $and) and returns its search words.
function takeText(filter) {
  if (filter.$text) {
    const search = filter.$text.$search;
    delete filter.$text;
    return search;
  }
  for (const part of filter.$and || []) {
    const search = takeText(part);
    if (search) return search;
  }
  return null;
}

function strings(value, out) {
  if (typeof value === "string") out.push(value);
  else if (value && typeof value === "object" && !(value instanceof Date) && !(value instanceof ObjectId)) {
    Object.values(value).forEach((v) => strings(v, out));
  }
  return out;
}

// Keeps the documents whose strings hold one of the search words, scored by the words found.
function textSearch(documents, search) {
  const words = search.toLowerCase().split(/\s+/).filter(Boolean);
  return documents.filter((document) => {
    const tokens = strings(document, []).join(" ").toLowerCase().split(/[^\p{L}\p{N}]+/u);
    document[TEXT_SCORE] = tokens.filter((token) => words.includes(token)).length;
    return document[TEXT_SCORE] > 0;
  });
}

const isTextScore = (v) => v && typeof v === "object" && v.$meta === "textScore";
const mapEntries = (doc, fn) => Object.fromEntries(Object.entries(doc).map(fn));

function find(db, cmd) {
  const filter = cmd.filter || {};
  const search = takeText(filter);
  let documents = load(db, cmd.find);
  if (search) documents = textSearch(documents, search);
  const pipeline = [{ $match: filter }];
  if (cmd.sort && Object.keys(cmd.sort).length) {
    pipeline.push({ $sort: mapEntries(cmd.sort, ([k, v]) => (isTextScore(v) ? [TEXT_SCORE, -1] : [k, v])) });
  }
  if (cmd.skip) pipeline.push({ $skip: cmd.skip });
  if (cmd.limit) pipeline.push({ $limit: Math.abs(cmd.limit) });
  if (cmd.projection && Object.keys(cmd.projection).length) {
    pipeline.push({ $project: mapEntries(cmd.projection, ([k, v]) => [k, isTextScore(v) ? `$${TEXT_SCORE}` : v]) });
  }
  const result = mingo.aggregate(documents, pipeline, { collation: cmd.collation });
  result.forEach((document) => delete document[TEXT_SCORE]);
  const single = cmd.singleBatch || cmd.limit < 0;
  return cursorReply(db, cmd.find, result, single ? result.length : cmd.batchSize ?? 101, "firstBatch");
}

function cursorReply(db, name, documents, batchSize, batchName) {
  const ns = `${db}.${name}`;
  const batch = documents.slice(0, batchSize);
  let id = 0;
  if (documents.length > batchSize) {
    id = nextCursorId++;
    cursors.set(id, { ns, documents: documents.slice(batchSize) });
  }
  return { cursor: { [batchName]: batch, id: Long.fromNumber(id), ns }, ok: 1 };
}

function getMore(cmd) {
  const id = Number(cmd.getMore);
  const cursor = cursors.get(id);
  if (!cursor) return error(43, "CursorNotFound", `cursor id ${id} not found`);
  const size = cmd.batchSize || cursor.documents.length;
  const batch = cursor.documents.splice(0, size);
  if (!cursor.documents.length) cursors.delete(id);
  const more = cursor.documents.length ? id : 0;
  return { cursor: { nextBatch: batch, id: Long.fromNumber(more), ns: cursor.ns }, ok: 1 };
}

function insert(db, cmd, sequences) {
  const documents = sequences.documents ? sequences.documents.map((raw) => BSON.deserialize(raw)) : cmd.documents;
  const stored = collection(db, cmd.insert);
  const ids = new Set(stored.map((raw) => idKey(BSON.deserialize(raw)._id)));
  const writeErrors = [];
  let n = 0;
  for (const [index, document] of documents.entries()) {
    const withId = "_id" in document ? document : { _id: new ObjectId(), ...document };
    const key = idKey(withId._id);
    if (ids.has(key)) {
      writeErrors.push({ index, code: 11000, errmsg: `E11000 duplicate key error collection: ${db}.${cmd.insert} index: _id_` });
      if (cmd.ordered !== false) break;
      continue;
    }
    ids.add(key);
    stored.push(Buffer.from(BSON.serialize(withId)));
    n++;
  }
  return writeErrors.length ? { n, writeErrors, ok: 1 } : { n, ok: 1 };
}

const idKey = (id) => Buffer.from(BSON.serialize({ id })).toString("hex");

function update(db, cmd, body, sequences) {
  const statements = rawStatements(body, sequences);
  const writeErrors = [];
  let n = 0, nModified = 0;
  for (const [index, raw] of statements.entries()) {
    const statement = BSON.deserialize(raw);
    const u = [...elements(raw)].find((el) => el.name === "u");
    const modifier = u.type === 3 ? readUpdate(child(raw, u)) : statement.u;
    const documents = load(db, cmd.update);
    try {
      const apply = statement.multi ? mingo.updateMany : mingo.updateOne;
      const config = { arrayFilters: statement.arrayFilters, collation: statement.collation };
      const result = apply(documents, statement.q || {}, modifier, config);
      save(db, cmd.update, documents);
      n += result.matchedCount;
      nModified += result.modifiedCount;
    } catch (e) {
      writeErrors.push({ index, code: 2, errmsg: e.message });
      if (cmd.ordered !== false) break;
    }
  }
  return writeErrors.length ? { n, nModified, writeErrors, ok: 1 } : { n, nModified, ok: 1 };
}

function remove(db, cmd, sequences) {
  const statements = sequences.deletes ? sequences.deletes.map((raw) => BSON.deserialize(raw)) : cmd.deletes;
  let n = 0;
  for (const statement of statements) {
    const documents = load(db, cmd.delete);
    const query = new mingo.Query(statement.q || {}, { collation: statement.collation });
    let limit = statement.limit === 1 ? 1 : Infinity;
    const kept = documents.filter((document) => !(limit > 0 && query.test(document) && limit--));
    n += documents.length - kept.length;
    save(db, cmd.delete, kept);
  }
  return { n, ok: 1 };
}

const error = (code, codeName, errmsg) => ({ ok: 0, errmsg, code, codeName });

function hello(connectionId) {
  return {
    helloOk: true, ismaster: true, isWritablePrimary: true, maxBsonObjectSize: 16777216,
    maxMessageSizeBytes: 48000000, maxWriteBatchSize: 100000, localTime: new Date(),
    logicalSessionTimeoutMinutes: 30, connectionId, minWireVersion: 0, maxWireVersion: 21, readOnly: false, ok: 1,
  };
}

function run(body, sequences, connectionId) {
  const cmd = BSON.deserialize(body);
  const name = Object.keys(cmd)[0];
  const db = cmd.$db;
  switch (name) {
    case "hello": case "isMaster": case "ismaster": return hello(connectionId);
    case "ping": case "endSessions": return { ok: 1 };
    case "buildInfo": case "buildinfo": return { version: "7.0.0", versionArray: [7, 0, 0, 0], ok: 1 };
    case "find": return find(db, cmd);
    case "getMore": return getMore(cmd);
    case "killCursors":
      cmd.cursors.forEach((id) => cursors.delete(Number(id)));
      return { cursorsKilled: cmd.cursors, cursorsNotFound: [], cursorsAlive: [], cursorsUnknown: [], ok: 1 };
    case "aggregate": {
      const pipeline = cmd.pipeline || [];
      const search = pipeline[0]?.$match && takeText(pipeline[0].$match);
      const documents = search ? textSearch(load(db, cmd.aggregate), search) : load(db, cmd.aggregate);
      const result = mingo.aggregate(documents, pipeline, { collation: cmd.collation });
      result.forEach((document) => delete document[TEXT_SCORE]);
      return cursorReply(db, cmd.aggregate, result, cmd.cursor?.batchSize ?? 101, "firstBatch");
    }
    case "insert": return insert(db, cmd, sequences);
    case "update": return update(db, cmd, body, sequences);
    case "delete": return remove(db, cmd, sequences);
    case "drop": databases.get(db)?.delete(cmd.drop); return { ok: 1 };
    case "dropDatabase": databases.delete(db); return { ok: 1 };
    default: return error(59, "CommandNotFound", `no such command: '${name}'`);
  }
}

function header(length, responseTo, opCode) {
  const buf = Buffer.alloc(16);
  buf.writeInt32LE(length, 0);
  buf.writeInt32LE(nextRequestId++, 4);
  buf.writeInt32LE(responseTo, 8);
  buf.writeInt32LE(opCode, 12);
  return buf;
}

function reply(message, connectionId) {
  const requestId = message.readInt32LE(4);
  const opCode = message.readInt32LE(12);
  if (opCode === OP_QUERY) {
    // The driver sends only its first handshake this way.
    const doc = Buffer.from(BSON.serialize(hello(connectionId)));
    const fields = Buffer.alloc(20);
    fields.writeInt32LE(1, 16);
    return Buffer.concat([header(36 + doc.length, requestId, OP_REPLY), fields, doc]);
  }
  if (opCode !== OP_MSG) throw new Error(`unsupported opCode ${opCode}`);
  const flags = message.readUInt32LE(16);
  const end = message.length - (flags & 1 ? 4 : 0);
  let pos = 20, body = null;
  const sequences = {};
  while (pos < end) {
    const kind = message[pos++];
    const size = message.readInt32LE(pos);
    if (kind === 0) {
      body = message.subarray(pos, pos + size);
    } else {
      const nameEnd = message.indexOf(0, pos + 4);
      const id = message.toString("utf8", pos + 4, nameEnd);
      const docs = (sequences[id] = []);
      for (let p = nameEnd + 1; p < pos + size; p += message.readInt32LE(p)) {
        docs.push(message.subarray(p, p + message.readInt32LE(p)));
      }
    }
    pos += size;
  }
  const result = safely(() => run(body, sequences, connectionId));
  const doc = Buffer.from(BSON.serialize(result));
  return Buffer.concat([header(21 + doc.length, requestId, OP_MSG), Buffer.alloc(5), doc]);
}

function safely(fn) {
  try {
    return fn();
  } catch (e) {
    return error(2, "BadValue", e.message);
  }
}

const server = net.createServer((socket) => {
  const connectionId = nextConnectionId++;
  let pending = Buffer.alloc(0);
  socket.on("data", (data) => {
    pending = Buffer.concat([pending, data]);
    while (pending.length >= 4 && pending.length >= pending.readInt32LE(0)) {
      const length = pending.readInt32LE(0);
      const message = pending.subarray(0, length);
      pending = pending.subarray(length);
      socket.write(reply(message, connectionId));
    }
  });
  socket.on("error", () => socket.destroy());
});

server.listen(Number(process.argv[2] || 27017), "127.0.0.1", () => {
  console.log(`listening ${server.address().port}`);
});
