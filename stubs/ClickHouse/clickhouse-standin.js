// Stands in for a ClickHouse server: a loopback HTTP listener that speaks ClickHouse's HTTP interface
// as far as ClickHouse.Client uses it and hands every statement to the embedded ClickHouse engine of
// the npm package chdb (one persistent session over the data directory given on the command line), so
// what is written is stored and every query is answered by the engine.
// Usage: node stubs/ClickHouse/clickhouse-standin.js <port> <data dir>
'use strict';
const http = require('http');
const zlib = require('zlib');
const { Session } = require('chdb');
// The engine's own entry points: query parameters arrive already in ClickHouse's text escaping, so
// they are bound as they are (the package's queryBind would escape strings a second time), and a
// RowBinary body goes to the engine as bytes.
const engine = require(`@chdb/lib-linux-${process.arch === 'arm64' ? 'arm64' : 'x64'}-gnu`);

const port = Number(process.argv[2] || 8123);
const session = new Session(process.argv[3] || 'clickhouse-data');
let currentDatabase = 'default';
let queue = Promise.resolve();

// The engine is one per process: statements run one at a time, in the order they arrive.
function serialized(work) {
  const run = queue.then(work);
  queue = run.catch(() => {});
  return run;
}

async function execute(url, body) {
  const params = {};
  for (const [key, value] of url.searchParams) {
    if (key.startsWith('param_')) params[key.slice(6)] = value;
  }

  const database = url.searchParams.get('database');
  if (database && database !== currentDatabase) {
    const quoted = '`' + database.replace(/`/g, '``') + '`';
    await engine.QueryAsyncConnection(session.connection, `CREATE DATABASE IF NOT EXISTS ${quoted}`, 'TSV');
    await engine.QueryAsyncConnection(session.connection, `USE ${quoted}`, 'TSV');
    currentDatabase = database;
  }

  // The statement is the "query" parameter followed by the body; a bulk copy's body is one line
  // "INSERT INTO t (cols) FORMAT RowBinary" and then the rows as bytes.
  const query = url.searchParams.get('query');
  const newline = body.indexOf(0x0a);
  const firstLine = newline < 0 ? '' : body.subarray(0, newline).toString('utf8').trim();
  if (!query && /^INSERT\b.*\bFORMAT\s+RowBinary\s*$/i.test(firstLine)) {
    await engine.InsertRawAsyncConnection(session.connection, firstLine, body.subarray(newline + 1), false);
    return Buffer.alloc(0);
  }

  const text = body.toString('utf8');
  const sql = query ? (text ? `${query}\n${text}` : query) : text;
  const format = url.searchParams.get('default_format') || 'TabSeparated';
  const result = Object.keys(params).length > 0
    ? await engine.QueryAsyncConnection(session.connection, sql, format, params)
    : await engine.QueryAsyncConnection(session.connection, sql, format);
  return Buffer.from(result.bytes);
}

const server = http.createServer((request, response) => {
  const chunks = [];
  request.on('data', (chunk) => chunks.push(chunk));
  request.on('end', async () => {
    const url = new URL(request.url, 'http://127.0.0.1');
    if (url.pathname === '/ping') {
      response.end('Ok.\n');
      return;
    }

    try {
      let body = Buffer.concat(chunks);
      if (/gzip/i.test(request.headers['content-encoding'] || '')) body = zlib.gunzipSync(body);
      if (body[0] === 0xef && body[1] === 0xbb && body[2] === 0xbf) body = body.subarray(3);
      const result = await serialized(() => execute(url, body));
      response.writeHead(200, { 'Content-Type': 'application/octet-stream', 'X-ClickHouse-Timezone': 'UTC' });
      response.end(result);
    } catch (error) {
      // The client reads the error code from "Code: <N>. DB::Exception: ..." at the start of the body.
      const message = String(error && error.message || error);
      console.error(message);
      response.writeHead(500, { 'Content-Type': 'text/plain; charset=UTF-8' });
      response.end(/^Code: \d+\./.test(message) ? message : `Code: 1000. DB::Exception: ${message}`);
    }
  });
});

server.listen(port, '127.0.0.1', () => console.log(`ClickHouse stand-in listening on http://127.0.0.1:${port}/`));
process.on('SIGTERM', () => { session.close(); process.exit(0); });
