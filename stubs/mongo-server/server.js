// Stand-in for a MongoDB server, for running MelvaRex where no MongoDB can be had.
// It speaks the wire protocol (OP_MSG, and OP_QUERY for the first isMaster) to MongoDB.Driver,
// keeps every database in memory and answers only the commands that MelvaRex's calls send.
// BSON is read and written by the `bson` package; filters, projections, sorts, pipelines and
// update operators are run by `mingo`.
// Usage: node server.js PORT [TLS_PORT KEY_FILE CERT_FILE]
'use strict';
const net = require('net');
const tls = require('tls');
const fs = require('fs');
const { BSON, ObjectId, Long } = require('bson');
const mingo = require('mingo');
const { update: applyOperators } = require('mingo/updater');

const OP_REPLY = 1;
const OP_QUERY = 2004;
const OP_MSG = 2013;

const databases = new Map();
let connections = 0;
let nextRequestId = 1;

function collection(db, name)
{
    if (!databases.has(db)) databases.set(db, new Map());
    const collections = databases.get(db);
    if (!collections.has(name)) collections.set(name, []);
    return collections.get(name);
}

const serialize = (doc) => Buffer.from(BSON.serialize(doc, { ignoreUndefined: true }));
const copy = (doc) => BSON.deserialize(serialize(doc));
const matcher = (filter) => new mingo.Query(filter || {});
const hasId = (doc, id) => matcher({ _id: { $eq: id } }).test(doc);
const hasOperators = (u) => Object.keys(u).some((k) => k.startsWith('$'));
const withIdFirst = (doc) => ({ _id: doc._id, ...doc });
const cursorReply = (ns, batch) => ({ cursor: { firstBatch: batch, id: Long.fromNumber(0), ns }, ok: 1 });

// The document an upsert inserts when nothing matched: the replacement, or the query's plain
// fields with the update operators applied; its _id is its own, the query's or a new one.
function upsertDocument(query, u)
{
    const plain = Object.fromEntries(Object.entries(query || {}).filter(([key, value]) => !key.startsWith('$') && !hasOperators(Object(value))));
    const doc = hasOperators(u) ? plain : { ...u };
    if (hasOperators(u)) applyOperators(doc, u);
    if (doc._id === undefined) doc._id = plain._id ?? new ObjectId();
    return withIdFirst(doc);
}

// Applies `u` to the stored document at `index`; true when the stored bytes changed.
function modify(docs, index, u)
{
    const before = serialize(docs[index]);
    if (hasOperators(u)) applyOperators(docs[index], u);
    else if (u._id !== undefined && !hasId(docs[index], u._id))
        throw Object.assign(new Error("Performing an update on the path '_id' would modify the immutable field '_id'"), { code: 66 });
    else docs[index] = withIdFirst({ ...u, _id: docs[index]._id });
    return !before.equals(serialize(docs[index]));
}

function matches(docs, filter, sort, projection)
{
    const found = matcher(filter).find(docs, projection);
    return sort && Object.keys(sort).length ? found.sort(sort) : found;
}

const commands = {
    hello: (cmd, db, conn) => ({
        helloOk: true,
        isWritablePrimary: true,
        ismaster: true,
        maxBsonObjectSize: 16 * 1024 * 1024,
        maxMessageSizeBytes: 48000000,
        maxWriteBatchSize: 100000,
        localTime: new Date(),
        logicalSessionTimeoutMinutes: 30,
        connectionId: conn.id,
        minWireVersion: 0,
        maxWireVersion: 21,
        readOnly: false,
        ok: 1,
    }),

    insert: (cmd, db) =>
    {
        const docs = collection(db, cmd.insert);
        const writeErrors = [];
        let n = 0;
        for (const [index, doc] of (cmd.documents || []).entries())
        {
            if (doc._id === undefined) doc._id = new ObjectId();
            if (docs.some((stored) => hasId(stored, doc._id)))
            {
                writeErrors.push({ index, code: 11000, errmsg: `E11000 duplicate key error collection: ${db}.${cmd.insert} index: _id_` });
                if (cmd.ordered !== false) break;
                continue;
            }
            docs.push(withIdFirst(doc));
            n++;
        }
        return { n, ...(writeErrors.length && { writeErrors }), ok: 1 };
    },

    update: (cmd, db) =>
    {
        const docs = collection(db, cmd.update);
        const upserted = [];
        const writeErrors = [];
        let n = 0;
        let nModified = 0;
        for (const [index, { q, u, upsert, multi }] of (cmd.updates || []).entries())
        {
            const query = matcher(q);
            const targets = docs.flatMap((doc, i) => (query.test(doc) ? [i] : [])).slice(0, multi ? undefined : 1);
            if (!targets.length && upsert)
            {
                const doc = upsertDocument(q, u);
                docs.push(doc);
                upserted.push({ index, _id: doc._id });
                n++;
                continue;
            }
            try
            {
                for (const i of targets) if (modify(docs, i, u)) nModified++;
                n += targets.length;
            }
            catch (error)
            {
                writeErrors.push({ index, code: error.code || 2, errmsg: error.message });
                if (cmd.ordered !== false) break;
            }
        }
        return { n, nModified, ...(upserted.length && { upserted }), ...(writeErrors.length && { writeErrors }), ok: 1 };
    },

    delete: (cmd, db) =>
    {
        const docs = collection(db, cmd.delete);
        let n = 0;
        for (const { q, limit } of cmd.deletes || [])
        {
            const query = matcher(q);
            for (let i = 0; i < docs.length; i++)
            {
                if (!query.test(docs[i])) continue;
                docs.splice(i--, 1);
                n++;
                if (limit === 1) break;
            }
        }
        return { n, ok: 1 };
    },

    findAndModify: (cmd, db) =>
    {
        const docs = collection(db, cmd.findAndModify);
        const found = matches(docs, cmd.query, cmd.sort).all()[0];
        const index = docs.indexOf(found);
        if (found === undefined)
        {
            if (!cmd.upsert || cmd.remove) return { lastErrorObject: { n: 0, updatedExisting: false }, value: null, ok: 1 };
            const doc = upsertDocument(cmd.query, cmd.update);
            docs.push(doc);
            return { lastErrorObject: { n: 1, updatedExisting: false, upserted: doc._id }, value: cmd.new ? doc : null, ok: 1 };
        }
        if (cmd.remove)
        {
            docs.splice(index, 1);
            return { lastErrorObject: { n: 1 }, value: found, ok: 1 };
        }
        const before = copy(found);
        modify(docs, index, cmd.update);
        return { lastErrorObject: { n: 1, updatedExisting: true }, value: cmd.new ? docs[index] : before, ok: 1 };
    },

    find: (cmd, db) =>
    {
        let found = matches(collection(db, cmd.find), cmd.filter, cmd.sort, cmd.projection);
        if (cmd.skip) found = found.skip(cmd.skip);
        if (cmd.limit) found = found.limit(Math.abs(cmd.limit));
        return cursorReply(`${db}.${cmd.find}`, found.all());
    },

    aggregate: (cmd, db) =>
    {
        const results = mingo.aggregate(collection(db, cmd.aggregate), cmd.pipeline || [], {
            collectionResolver: (name) => collection(db, name),
        });
        return cursorReply(`${db}.${cmd.aggregate}`, results);
    },
};
commands.isMaster = commands.hello;
commands.ismaster = commands.hello;

function run(body, db, conn)
{
    const name = Object.keys(body)[0];
    const command = commands[name];
    if (!command) return { ok: 0, errmsg: `no such command: '${name}'`, code: 59, codeName: 'CommandNotFound' };
    try
    {
        return command(body, db, conn);
    }
    catch (error)
    {
        return { ok: 0, errmsg: error.message, code: 2, codeName: 'BadValue' };
    }
}

function message(responseTo, opCode, payload)
{
    const header = Buffer.alloc(16);
    header.writeInt32LE(16 + payload.length, 0);
    header.writeInt32LE(nextRequestId++, 4);
    header.writeInt32LE(responseTo, 8);
    header.writeInt32LE(opCode, 12);
    return Buffer.concat([header, payload]);
}

function readCString(buf, pos)
{
    const end = buf.indexOf(0, pos);
    return [buf.toString('utf8', pos, end), end + 1];
}

// One request in, its reply out (null when the client asked for none).
function handle(buf, conn)
{
    const requestId = buf.readInt32LE(4);
    const opCode = buf.readInt32LE(12);
    if (opCode === OP_MSG)
    {
        const flags = buf.readUInt32LE(16);
        const end = buf.length - (flags & 1 ? 4 : 0);
        let body = {};
        const sequences = {};
        for (let pos = 20; pos < end;)
        {
            const kind = buf[pos++];
            const size = buf.readInt32LE(pos);
            if (kind === 0)
            {
                body = BSON.deserialize(buf.subarray(pos, pos + size));
            }
            else
            {
                let [identifier, at] = readCString(buf, pos + 4);
                const docs = [];
                while (at < pos + size)
                {
                    const docSize = buf.readInt32LE(at);
                    docs.push(BSON.deserialize(buf.subarray(at, at + docSize)));
                    at += docSize;
                }
                sequences[identifier] = docs;
            }
            pos += size;
        }
        Object.assign(body, sequences);
        const reply = run(body, body.$db, conn);
        if (flags & 2) return null;
        return message(requestId, OP_MSG, Buffer.concat([Buffer.alloc(5), serialize(reply)]));
    }
    if (opCode === OP_QUERY)
    {
        const [namespace, pos] = readCString(buf, 20);
        let query = BSON.deserialize(buf.subarray(pos + 8, pos + 8 + buf.readInt32LE(pos + 8)));
        if (query.$query) query = query.$query;
        const reply = run(query, namespace.split('.')[0], conn);
        const prefix = Buffer.alloc(20);
        prefix.writeInt32LE(1, 16);
        return message(requestId, OP_REPLY, Buffer.concat([prefix, serialize(reply)]));
    }
    return null;
}

function serve(socket)
{
    const conn = { id: ++connections };
    let pending = Buffer.alloc(0);
    socket.on('data', (chunk) =>
    {
        pending = Buffer.concat([pending, chunk]);
        while (pending.length >= 4 && pending.length >= pending.readInt32LE(0))
        {
            const size = pending.readInt32LE(0);
            const reply = handle(pending.subarray(0, size), conn);
            pending = pending.subarray(size);
            if (reply) socket.write(reply);
        }
    });
    socket.on('error', () => socket.destroy());
}

const [port, tlsPort, keyFile, certFile] = process.argv.slice(2);
const host = '127.0.0.1';
const plain = net.createServer(serve).listen(Number(port || 27017), host, () =>
{
    if (!tlsPort)
    {
        console.log(`mongo stand-in listening on ${host}:${plain.address().port}`);
        return;
    }
    // A server set up for X.509 asks for the client's certificate and drops a connection without one.
    const secure = tls.createServer({ key: fs.readFileSync(keyFile), cert: fs.readFileSync(certFile), requestCert: true, rejectUnauthorized: false }, (socket) =>
    {
        if (!socket.getPeerCertificate().raw) socket.destroy();
        else serve(socket);
    });
    secure.listen(Number(tlsPort), host, () =>
        console.log(`mongo stand-in listening on ${host}:${plain.address().port}, tls ${host}:${secure.address().port}`));
});
