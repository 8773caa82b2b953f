// Stand-in for a MongoDB server, for the tests and the example: speaks MongoDB's wire protocol on
// localhost and keeps every database in memory. BSON encoding is npm's bson; query matching,
// update operators and aggregation are npm's mingo. It answers the commands that the MongoDB
// C# driver sends for this library's calls.
'use strict';

const net = require('net');
const { serialize, deserialize, EJSON, Long, ObjectId } = require('bson');
const { Query, Aggregator, updateOne: mingoUpdateOne } = require('mingo');

const OP_REPLY = 1;
const OP_QUERY = 2004;
const OP_MSG = 2013;

const port = Number(process.env.MONGO_STUB_PORT || 27017);
const databases = new Map();
let nextRequestId = 1;
let nextConnectionId = 1;

class CommandError extends Error {
  constructor(code, codeName, message) {
    super(message);
    this.code = code;
    this.codeName = codeName;
  }
}

function database(name) {
  if (!databases.has(name)) databases.set(name, new Map());
  return databases.get(name);
}

function collection(db, name, create) {
  const colls = database(db);
  if (!colls.has(name) && create) colls.set(name, []);
  return colls.get(name);
}

const keyOf = (value) => EJSON.stringify({ v: value }, { relaxed: false });

const matcher = (filter) => new Query(filter || {});

function runPipeline(docs, pipeline) {
  return pipeline.length ? new Aggregator(pipeline).run(docs) : docs.slice();
}

function isOperatorUpdate(update) {
  return !Array.isArray(update) && Object.keys(update).some((k) => k.startsWith('$'));
}

// Fields that an upsert takes from its query: plain equality conditions on top-level names.
function seedFromQuery(query) {
  const seed = {};
  for (const [key, value] of Object.entries(query || {})) {
    if (key.startsWith('$') || key.includes('.')) continue;
    const isOperator = value && typeof value === 'object' && !(value instanceof Date) &&
      !(value instanceof ObjectId) && Object.keys(value).some((k) => k.startsWith('$'));
    if (!isOperator) seed[key] = value;
  }
  return seed;
}

function withId(doc, id) {
  const { _id, ...rest } = doc;
  return { _id: id !== undefined ? id : (_id !== undefined ? _id : new ObjectId()), ...rest };
}

// MongoDB sets several fields of one positional element ('a.$.x', 'a.$.y') in one update, where
// mingo sees a conflict; such fields after the first are applied one at a time.
function splitPositional(update) {
  const first = {};
  const rest = [];
  const roots = new Set();
  for (const [op, fields] of Object.entries(update)) {
    for (const [path, value] of Object.entries(fields)) {
      const root = path.includes('.$') ? path.slice(0, path.indexOf('.$')) : null;
      if (root !== null && roots.has(root)) rest.push({ [op]: { [path]: value } });
      else (first[op] ||= {})[path] = value;
      if (root !== null) roots.add(root);
    }
  }
  return [first, ...rest];
}

// Applies an update to docs[index], which matches query (positional $ needs the query).
// Returns { matched, modified, before, after }.
function applyUpdate(docs, index, query, update, arrayFilters) {
  const before = deserialize(serialize(docs[index]));
  if (isOperatorUpdate(update) || Array.isArray(update)) {
    const single = [docs[index]];
    for (const part of Array.isArray(update) ? [update] : splitPositional(update)) {
      mingoUpdateOne(single, query || {}, part, { arrayFilters });
    }
    docs[index] = single[0];
  } else {
    if (update._id !== undefined && keyOf(update._id) !== keyOf(before._id)) {
      throw new CommandError(66, 'ImmutableField', "Performing an update on the path '_id' would modify the immutable field '_id'");
    }
    docs[index] = withId(update, before._id);
  }
  return { matched: 1, modified: keyOf(docs[index]) === keyOf(before) ? 0 : 1, before, after: docs[index] };
}

// Inserts the document that an upsert makes from its query and update.
function upsertDoc(docs, query, update, arrayFilters) {
  let doc;
  if (isOperatorUpdate(update)) {
    const seed = [seedFromQuery(query)];
    mingoUpdateOne(seed, {}, update, { arrayFilters });
    doc = withId(seed[0]);
  } else {
    doc = withId(update, seedFromQuery(query)._id);
  }
  insertOne(docs, doc);
  return { matched: 0, modified: 0, upsertedId: doc._id, after: doc };
}

function insertOne(docs, doc) {
  const key = keyOf(doc._id);
  if (docs.some((d) => keyOf(d._id) === key)) {
    throw new CommandError(11000, 'DuplicateKey', `E11000 duplicate key error dup key: { _id: ${key} }`);
  }
  docs.push(doc);
}

function cursorReply(ns, batch) {
  return { cursor: { firstBatch: batch, id: Long.fromNumber(0), ns }, ok: 1 };
}

function findDocs(docs, cmd) {
  const pipeline = [{ $match: cmd.filter || {} }];
  if (cmd.sort && Object.keys(cmd.sort).length) pipeline.push({ $sort: cmd.sort });
  if (cmd.skip) pipeline.push({ $skip: cmd.skip });
  if (cmd.limit) pipeline.push({ $limit: Math.abs(cmd.limit) });
  if (cmd.projection && Object.keys(cmd.projection).length) pipeline.push({ $project: cmd.projection });
  return runPipeline(docs, pipeline);
}

function splitNs(ns) {
  const dot = ns.indexOf('.');
  return [ns.slice(0, dot), ns.slice(dot + 1)];
}

const commands = {
  hello: () => ({
    helloOk: true, ismaster: true, isWritablePrimary: true, maxBsonObjectSize: 16 * 1024 * 1024,
    maxMessageSizeBytes: 48000000, maxWriteBatchSize: 100000, localTime: new Date(),
    logicalSessionTimeoutMinutes: 30, connectionId: nextConnectionId++, minWireVersion: 0,
    maxWireVersion: 17, readOnly: false, ok: 1,
  }),
  ping: () => ({ ok: 1 }),
  buildinfo: () => ({ version: '6.0.0', versionArray: [6, 0, 0, 0], ok: 1 }),
  endsessions: () => ({ ok: 1 }),

  insert(db, cmd) {
    const docs = collection(db, cmd.insert, true);
    const writeErrors = [];
    let n = 0;
    for (const [index, doc] of (cmd.documents || []).entries()) {
      try {
        insertOne(docs, withId(doc));
        n++;
      } catch (e) {
        writeErrors.push({ index, code: e.code, errmsg: e.message });
        if (cmd.ordered !== false) break;
      }
    }
    return writeErrors.length ? { n, writeErrors, ok: 1 } : { n, ok: 1 };
  },

  find(db, cmd) {
    return cursorReply(`${db}.${cmd.find}`, findDocs(collection(db, cmd.find) || [], cmd));
  },

  update(db, cmd) {
    const reply = { n: 0, nModified: 0, ok: 1 };
    const upserted = [];
    const writeErrors = [];
    for (const [index, u] of (cmd.updates || []).entries()) {
      const docs = collection(db, cmd.update, u.upsert);
      if (!docs) continue;
      try {
        const test = matcher(u.q);
        const targets = [];
        docs.forEach((d, i) => test.test(d) && targets.push(i));
        for (const i of u.multi ? targets : targets.slice(0, 1)) {
          reply.nModified += applyUpdate(docs, i, u.q, u.u, u.arrayFilters).modified;
          reply.n++;
        }
        if (!targets.length && u.upsert) {
          upserted.push({ index, _id: upsertDoc(docs, u.q, u.u, u.arrayFilters).upsertedId });
          reply.n++;
        }
      } catch (e) {
        if (!(e instanceof CommandError)) throw e;
        writeErrors.push({ index, code: e.code, errmsg: e.message });
        if (cmd.ordered !== false) break;
      }
    }
    if (upserted.length) reply.upserted = upserted;
    if (writeErrors.length) reply.writeErrors = writeErrors;
    return reply;
  },

  delete(db, cmd) {
    const docs = collection(db, cmd.delete) || [];
    let n = 0;
    for (const d of cmd.deletes || []) {
      const test = matcher(d.q);
      for (let i = 0; i < docs.length; i++) {
        if (!test.test(docs[i])) continue;
        docs.splice(i--, 1);
        n++;
        if (d.limit === 1) break;
      }
    }
    return { n, ok: 1 };
  },

  findandmodify(db, cmd) {
    const name = cmd.findAndModify || cmd.findandmodify;
    const docs = collection(db, name, cmd.upsert) || [];
    const found = findDocs(docs, { filter: cmd.query, sort: cmd.sort, limit: 1 })[0];
    if (cmd.remove) {
      if (found) docs.splice(docs.indexOf(found), 1);
      return { lastErrorObject: { n: found ? 1 : 0 }, value: found || null, ok: 1 };
    }
    let r = { matched: 0 };
    if (found) r = applyUpdate(docs, docs.indexOf(found), cmd.query, cmd.update, cmd.arrayFilters);
    else if (cmd.upsert) r = upsertDoc(docs, cmd.query, cmd.update, cmd.arrayFilters);
    const lastErrorObject = { n: r.matched || (r.upsertedId !== undefined ? 1 : 0), updatedExisting: r.matched === 1 };
    if (r.upsertedId !== undefined) lastErrorObject.upserted = r.upsertedId;
    let value = cmd.new ? r.after : r.before;
    if (value && cmd.fields && Object.keys(cmd.fields).length) value = runPipeline([value], [{ $project: cmd.fields }])[0];
    return { lastErrorObject, value: value || null, ok: 1 };
  },

  aggregate(db, cmd) {
    const docs = collection(db, cmd.aggregate) || [];
    return cursorReply(`${db}.${cmd.aggregate}`, runPipeline(docs, cmd.pipeline || []));
  },

  count(db, cmd) {
    return { n: findDocs(collection(db, cmd.count) || [], { filter: cmd.query, skip: cmd.skip, limit: cmd.limit }).length, ok: 1 };
  },

  distinct(db, cmd) {
    const values = new Map();
    for (const doc of findDocs(collection(db, cmd.distinct) || [], { filter: cmd.query })) {
      const value = cmd.key.split('.').reduce((v, k) => (v == null ? undefined : v[k]), doc);
      if (value === undefined) continue;
      for (const v of Array.isArray(value) ? value : [value]) values.set(keyOf(v), v);
    }
    return { values: [...values.values()], ok: 1 };
  },

  listcollections(db, cmd) {
    const infos = [...database(db).keys()].map((name) => ({ name, type: 'collection', options: {}, info: { readOnly: false } }));
    return cursorReply(`${db}.$cmd.listCollections`, matcher(cmd.filter).find(infos).all());
  },

  renamecollection(db, cmd) {
    const [fromDb, fromName] = splitNs(cmd.renameCollection);
    const [toDb, toName] = splitNs(cmd.to);
    const source = collection(fromDb, fromName);
    if (!source) throw new CommandError(26, 'NamespaceNotFound', 'source namespace does not exist');
    if (collection(toDb, toName) && !cmd.dropTarget) throw new CommandError(48, 'NamespaceExists', 'target namespace exists');
    database(fromDb).delete(fromName);
    database(toDb).set(toName, source);
    return { ok: 1 };
  },

  drop(db, cmd) {
    if (!database(db).delete(cmd.drop)) throw new CommandError(26, 'NamespaceNotFound', 'ns not found');
    return { ns: `${db}.${cmd.drop}`, nIndexesWas: 1, ok: 1 };
  },

  createindexes(db, cmd) {
    collection(db, cmd.createIndexes, true);
    return { numIndexesBefore: 1, numIndexesAfter: 1 + (cmd.indexes || []).length, ok: 1 };
  },
};
commands.ismaster = commands.hello;

function runCommand(db, cmd) {
  const name = Object.keys(cmd)[0];
  const handler = commands[name.toLowerCase()];
  if (!handler) return { ok: 0, code: 59, codeName: 'CommandNotFound', errmsg: `no such command: '${name}'` };
  try {
    return handler(db, cmd);
  } catch (e) {
    if (!(e instanceof CommandError)) console.error(e);
    return { ok: 0, code: e.code || 1, codeName: e.codeName || 'InternalError', errmsg: e.message };
  }
}

function readCString(buf, offset) {
  const end = buf.indexOf(0, offset);
  return [buf.toString('utf8', offset, end), end + 1];
}

function header(length, responseTo, opCode) {
  const h = Buffer.alloc(16);
  h.writeInt32LE(length, 0);
  h.writeInt32LE(nextRequestId++, 4);
  h.writeInt32LE(responseTo, 8);
  h.writeInt32LE(opCode, 12);
  return h;
}

function handleQuery(msg, requestId) {
  let offset = 20;
  let ns;
  [ns, offset] = readCString(msg, offset);
  offset += 8;
  const size = msg.readInt32LE(offset);
  const query = deserialize(msg.subarray(offset, offset + size));
  const cmd = query.$query || query;
  const reply = serialize(runCommand(splitNs(ns)[0], cmd));
  const body = Buffer.alloc(20);
  body.writeInt32LE(1, 16);
  return Buffer.concat([header(16 + 20 + reply.length, requestId, OP_REPLY), body, reply]);
}

function handleMsg(msg, requestId) {
  const flags = msg.readUInt32LE(16);
  const end = msg.length - (flags & 1 ? 4 : 0);
  let offset = 20;
  let cmd;
  const sequences = {};
  while (offset < end) {
    const kind = msg[offset++];
    const size = msg.readInt32LE(offset);
    if (kind === 0) {
      cmd = deserialize(msg.subarray(offset, offset + size));
    } else {
      let [identifier, pos] = readCString(msg, offset + 4);
      const docs = [];
      while (pos < offset + size) {
        const docSize = msg.readInt32LE(pos);
        docs.push(deserialize(msg.subarray(pos, pos + docSize)));
        pos += docSize;
      }
      sequences[identifier] = docs;
    }
    offset += size;
  }
  Object.assign(cmd, sequences);
  const reply = serialize(runCommand(cmd.$db, cmd));
  const flagsAndKind = Buffer.from([0, 0, 0, 0, 0]);
  return Buffer.concat([header(16 + 5 + reply.length, requestId, OP_MSG), flagsAndKind, reply]);
}

const server = net.createServer((socket) => {
  let pending = Buffer.alloc(0);
  socket.on('data', (chunk) => {
    pending = Buffer.concat([pending, chunk]);
    while (pending.length >= 4 && pending.length >= pending.readInt32LE(0)) {
      const length = pending.readInt32LE(0);
      const msg = pending.subarray(0, length);
      pending = pending.subarray(length);
      const requestId = msg.readInt32LE(4);
      const opCode = msg.readInt32LE(12);
      if (opCode === OP_QUERY) socket.write(handleQuery(msg, requestId));
      else if (opCode === OP_MSG) socket.write(handleMsg(msg, requestId));
      else socket.destroy();
    }
  });
  socket.on('error', () => {});
});

server.listen(port, 'localhost', () => console.log(`mongo stand-in listening on localhost:${port}`));
