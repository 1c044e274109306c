// Stands in for the Microsoft Edge WebView2 runtime, which exists only on Windows: the stub
// assemblies in Core/ and WinForms/ start this script and talk to it in lines of JSON over standard
// input and output, and it shows the page in Debian's Chromium through playwright-core.
const { chromium } = require('playwright-core');
const path = require('path');
const readline = require('readline');

const folders = {};
const answers = new Map();
const cancelled = new Set();
let context, page, lastAsk = 0;

const send = message => process.stdout.write(JSON.stringify(message) + '\n');
// A new window's first request has no frame yet, and frame() throws: it is not this page's.
const isNavigation = request => {
  try { return request.isNavigationRequest() && request.frame() === page.mainFrame(); } catch { return false; }
};

// Raises an event on the C# side and waits for its answer: Cancel or Handled.
const ask = (event, data) => new Promise(resolve => {
  answers.set(++lastAsk, resolve);
  send({ event, ask: lastAsk, ...data });
});

// Every request passes here: top-level navigations may be cancelled, and mapped hosts are answered
// from their folders.
async function serve(route) {
  const request = route.request();
  const url = new URL(request.url());
  if (isNavigation(request) && await ask('starting', { uri: request.url() })) {
    cancelled.add(request);
    return route.abort('aborted');
  }
  const folder = url.protocol === 'https:' && folders[url.hostname];
  if (!folder) return route.continue();
  route.fulfill({ path: path.join(folder, url.pathname) }).catch(() => route.fulfill({ status: 404 }));
}

const commands = {
  async launch({ profile, browser }) {
    context = await chromium.launchPersistentContext(profile || '', { executablePath: browser, headless: false, viewport: null });
    page = context.pages()[0] || await context.newPage();
    await context.exposeBinding('webviewPostMessage', ({ frame }, json) => send({ event: 'message', json, source: frame.url() }));
    await context.addInitScript('window.chrome = window.chrome || {};' +
      'chrome.webview = { postMessage: value => webviewPostMessage(JSON.stringify(value)) };');
    await context.route('**/*', serve);
    page.on('load', () => send({ event: 'completed', ok: true, status: 'Unknown' }));
    // Like WebView2, a navigation cancelled on NavigationStarting completes too, as OperationCanceled.
    page.on('requestfailed', request => {
      if (isNavigation(request)) send({ event: 'completed', ok: false, status: cancelled.has(request) ? 'OperationCanceled' : 'Unknown' });
    });
    context.on('page', async popup => { if (await ask('window', {})) popup.close(); });
    return context.browser().version();
  },
  map({ host, folder }) { folders[host] = folder; },
  async script(source) { await context.addInitScript(source); },
  navigate(uri) { page.goto(uri).catch(() => {}); },
  reload() { page.reload().catch(() => {}); },
  // Like WebView2: the JSON of the script's value in the page's global scope, "null" for undefined
  // or an error.
  eval: script => page.evaluate(source => {
    try { return JSON.stringify((0, eval)(source)) ?? 'null'; } catch { return 'null'; }
  }, script).catch(() => 'null'),
};

readline.createInterface({ input: process.stdin })
  .on('line', async line => {
    const { id, cmd, args, reply, value } = JSON.parse(line);
    if (reply) {
      answers.get(reply)(value);
      answers.delete(reply);
      return;
    }
    try { send({ id, result: await commands[cmd](args) }); } catch (error) { send({ id, error: error.message }); }
  })
  // The program has closed its input: Chromium closes, which saves the profile.
  .on('close', async () => {
    if (context) await context.close().catch(() => {});
    process.exit();
  });
