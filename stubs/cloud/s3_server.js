#!/usr/bin/env node
// Stands in for Amazon S3: s3rver (npm) on 127.0.0.1, reached path-style, keys S3RVER/S3RVER, with
// the given buckets made at start. s3rver keeps an aws-chunked body (the SDK's streaming
// signature, "<hex size>;chunk-signature=...\r\n<data>\r\n" ... "0;...") as it came, so PutObject
// bodies and the parts of a multipart upload are decoded to their data here, as S3 does.
// Usage: s3_server.js PORT DIRECTORY BUCKET...
'use strict';
const { Transform } = require('stream');
const S3rver = require('s3rver');

const [port, directory, ...buckets] = process.argv.slice(2);

function decodeChunks() {
  let buf = Buffer.alloc(0), need = -1, done = false;
  return new Transform({
    transform(data, _enc, callback) {
      buf = Buffer.concat([buf, data]);
      while (!done) {
        if (need < 0) {
          const eol = buf.indexOf('\r\n');
          if (eol < 0) break;
          need = parseInt(buf.subarray(0, eol).toString().split(';')[0], 16);
          buf = buf.subarray(eol + 2);
          if (need === 0) done = true; // trailers after the last chunk are not data
        } else if (buf.length >= need + 2) {
          this.push(buf.subarray(0, need));
          buf = buf.subarray(need + 2);
          need = -1;
        } else break;
      }
      callback();
    },
  });
}

const app = new S3rver({
  port: Number(port), address: '127.0.0.1', directory, silent: true,
  configureBuckets: buckets.map((name) => ({ name })),
});
const putObject = app.store.putObject.bind(app.store);
app.store.putObject = (object) => {
  const encodings = String(object.metadata['content-encoding'] || '').split(',').map((e) => e.trim()).filter(Boolean);
  if (encodings.includes('aws-chunked')) {
    object.content = object.content.pipe(decodeChunks());
    const rest = encodings.filter((e) => e !== 'aws-chunked');
    if (rest.length) object.metadata['content-encoding'] = rest.join(',');
    else delete object.metadata['content-encoding'];
  }
  return putObject(object);
};
const putPart = app.store.putPart.bind(app.store);
app.store.putPart = (bucket, uploadId, partNumber, content) => {
  const chunked = String(content.headers['content-encoding'] || '').includes('aws-chunked')
    || String(content.headers['x-amz-content-sha256'] || '').startsWith('STREAMING-');
  return putPart(bucket, uploadId, partNumber, chunked ? content.pipe(decodeChunks()) : content);
};
app.run();
