#!/usr/bin/env node
// Stands in for Amazon SQS: the AWS JSON 1.0 calls the box makes (ReceiveMessage with long
// polling and a visibility timeout, DeleteMessage) and the cloud's SendMessage, on queues kept in
// memory and named by the last part of their QueueUrl. Usage: sqs_server.js PORT
'use strict';
const http = require('http');
const crypto = require('crypto');

const queues = new Map(); // name -> { messages: [], waiters: Set }
const md5 = (s) => crypto.createHash('md5').update(s, 'utf8').digest('hex');

function queue(url) {
  const name = String(url || '').split('/').pop();
  if (!queues.has(name)) queues.set(name, { messages: [], waiters: new Set() });
  return queues.get(name);
}

// Messages whose visibility timeout is over, up to max, are hidden again for visibility seconds.
function take(q, max, visibility) {
  const now = Date.now();
  const out = [];
  for (const m of q.messages) {
    if (out.length >= max) break;
    if (m.invisibleUntil > now) continue;
    m.invisibleUntil = now + visibility * 1000;
    m.receipt = crypto.randomUUID();
    out.push({ MessageId: m.id, ReceiptHandle: m.receipt, MD5OfBody: md5(m.body), Body: m.body });
  }
  return out;
}

const actions = {
  SendMessage(req) {
    const q = queue(req.QueueUrl);
    const m = { id: crypto.randomUUID(), body: String(req.MessageBody), invisibleUntil: Date.now() };
    q.messages.push(m);
    for (const w of q.waiters) w();
    return { MessageId: m.id, MD5OfMessageBody: md5(m.body) };
  },
  DeleteMessage(req) {
    const q = queue(req.QueueUrl);
    const i = q.messages.findIndex((m) => m.receipt === req.ReceiptHandle);
    if (i < 0) throw Object.assign(new Error('The receipt handle is not valid.'), { type: 'ReceiptHandleIsInvalid' });
    q.messages.splice(i, 1);
    return {};
  },
  // Long poll: waits up to WaitTimeSeconds for a message, then answers (with none if none came).
  ReceiveMessage(req, res) {
    const q = queue(req.QueueUrl);
    const max = req.MaxNumberOfMessages || 1;
    const visibility = req.VisibilityTimeout ?? 30;
    return new Promise((resolve) => {
      let timer;
      const done = (msgs) => { clearTimeout(timer); q.waiters.delete(check); resolve(msgs.length ? { Messages: msgs } : {}); };
      const check = () => { const msgs = take(q, max, visibility); if (msgs.length) done(msgs); };
      timer = setTimeout(() => done(take(q, max, visibility)), (req.WaitTimeSeconds || 0) * 1000);
      res.on('close', () => { clearTimeout(timer); q.waiters.delete(check); });
      q.waiters.add(check);
      check();
    });
  },
};

http.createServer((req, res) => {
  const chunks = [];
  req.on('data', (c) => chunks.push(c));
  req.on('end', async () => {
    const action = String(req.headers['x-amz-target'] || '').replace('AmazonSQS.', '');
    let status = 200, body;
    try {
      if (!actions[action]) throw Object.assign(new Error(`${action} is not served`), { type: 'InvalidAction' });
      body = await actions[action](JSON.parse(Buffer.concat(chunks).toString() || '{}'), res);
    } catch (e) {
      status = 400;
      body = { __type: `com.amazonaws.sqs#${e.type || 'InvalidParameterValue'}`, message: e.message };
    }
    if (res.destroyed) return;
    const data = JSON.stringify(body);
    res.writeHead(status, { 'Content-Type': 'application/x-amz-json-1.0', 'x-amzn-RequestId': crypto.randomUUID(), 'Content-Length': Buffer.byteLength(data) });
    res.end(data);
  });
}).listen(Number(process.argv[2]), '127.0.0.1');
