#!/usr/bin/env node
// Stands in for the box sign-in service (BOX_SIGNIN_ENDPOINT). POST {"action":"challenge",
// "device_id"} answers a one-time nonce; POST {"action":"credentials","device_id","nonce",
// "signature","camera_no"?} verifies the signature of "<nonce>.<device_id>[.<camera_no>]" (ECDSA
// P-256, SHA-256, base64 r||s, as GarraRix signs) with the device's registered public key and
// answers temporary keys that expire in an hour and the device's queue on the SQS stand-in.
// Usage: signin_server.js PORT SQS_URL ACCESS_KEY_ID SECRET_ACCESS_KEY DEVICE_ID=PUBLIC_KEY_BASE64...
// (the keys are the ones the S3 stand-in accepts; the public key is base64 SubjectPublicKeyInfo).
'use strict';
const http = require('http');
const crypto = require('crypto');

const [port, sqsUrl, accessKeyId, secretAccessKey, ...deviceArgs] = process.argv.slice(2);
const devices = new Map(deviceArgs.map((a) => {
  const i = a.indexOf('=');
  return [a.slice(0, i), crypto.createPublicKey({ key: Buffer.from(a.slice(i + 1), 'base64'), format: 'der', type: 'spki' })];
}));
const nonces = new Map(); // nonce -> device_id

function credentials(req) {
  if (nonces.get(req.nonce) !== req.device_id) return [401, { error: 'invalid_nonce' }];
  nonces.delete(req.nonce);
  let message = `${req.nonce}.${req.device_id}`;
  if (req.camera_no != null) message += `.${req.camera_no}`;
  const ok = crypto.verify('sha256', Buffer.from(message, 'utf8'),
    { key: devices.get(req.device_id), dsaEncoding: 'ieee-p1363' }, Buffer.from(String(req.signature), 'base64'));
  if (!ok) return [401, { error: 'invalid_signature' }];
  const queueName = `box-${req.device_id}${req.camera_no != null ? '-' + req.camera_no : ''}`;
  return [200, {
    access_key_id: accessKeyId,
    secret_access_key: secretAccessKey,
    session_token: crypto.randomBytes(24).toString('base64'),
    expiration: new Date(Date.now() + 3600 * 1000).toISOString(),
    queue_name: queueName,
    queue_url: `${sqsUrl}/000000000000/${queueName}`,
  }];
}

http.createServer((req, res) => {
  const chunks = [];
  req.on('data', (c) => chunks.push(c));
  req.on('end', () => {
    let status, body;
    try {
      const r = JSON.parse(Buffer.concat(chunks).toString());
      if (!devices.has(r.device_id)) [status, body] = [403, { error: 'unknown_device' }];
      else if (r.action === 'challenge') {
        const nonce = crypto.randomBytes(16).toString('hex');
        nonces.set(nonce, r.device_id);
        [status, body] = [200, { nonce }];
      } else if (r.action === 'credentials') [status, body] = credentials(r);
      else [status, body] = [400, { error: 'bad_request' }];
    } catch (e) {
      [status, body] = [400, { error: 'bad_request' }];
    }
    const data = JSON.stringify(body);
    res.writeHead(status, { 'Content-Type': 'application/json', 'Content-Length': Buffer.byteLength(data) });
    res.end(data);
  });
}).listen(Number(port), '127.0.0.1');
