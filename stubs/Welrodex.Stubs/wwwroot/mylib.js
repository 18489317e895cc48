/* Stand-in for the app's page script library `window.MyLib`.
 * UI helpers (spinner, message box, modals, sparklines, printing) are plain DOM code.
 * Wallet and chain calls are plain stand-ins: the wallet and the chains are devices,
 * so these answer deterministically from their input and never touch a network. */
(() => {
  'use strict';

  const hex = (bytes) => Array.from(bytes, (b) => b.toString(16).padStart(2, '0')).join('');
  const sha256 = async (text) =>
    new Uint8Array(await crypto.subtle.digest('SHA-256', new TextEncoder().encode(text)));
  const fakeTxHash = async (text) => '0x' + hex(await sha256('tx:' + text));

  // One overlay for both the spinner and the message box.
  const overlay = () => {
    let el = document.getElementById('mylib-spinner');
    if (!el) {
      el = document.createElement('div');
      el.id = 'mylib-spinner';
      el.className = 'mylib-overlay';
      el.style.display = 'none';
      el.innerHTML =
        '<div class="mylib-box"><div class="mylib-spin"></div>' +
        '<div class="mylib-text"></div><button type="button" class="mylib-close">Close</button></div>';
      el.querySelector('.mylib-close').addEventListener('click', () => hideOverlay());
      document.body.appendChild(el);
    }
    return el;
  };
  const hideOverlay = () => {
    const el = document.getElementById('mylib-spinner');
    if (el) el.style.display = 'none';
  };
  const showOverlay = (text, mode) => {
    const el = overlay();
    el.classList.remove('mylib-busy', 'mylib-ok', 'mylib-error', 'mylib-info');
    el.classList.add(mode);
    el.querySelector('.mylib-text').textContent = text == null ? '' : String(text);
    el.style.display = 'flex';
  };

  const showModal = (modal) => {
    if (!modal) return;
    modal.classList.add('show');
    modal.style.display = 'block';
  };
  const hideModal = (modal) => {
    if (!modal) return;
    modal.classList.remove('show');
    modal.style.display = 'none';
  };

  // Bootstrap-style data attributes, delegated because Blazor renders elements dynamically.
  document.addEventListener('click', (ev) => {
    const target = ev.target instanceof Element ? ev.target : null;
    if (!target) return;
    const toggle = target.closest('[data-bs-toggle="modal"]');
    if (toggle) {
      const sel = toggle.getAttribute('data-bs-target') || toggle.getAttribute('href');
      if (sel && sel.startsWith('#')) {
        ev.preventDefault();
        showModal(document.getElementById(sel.slice(1)));
      }
      return;
    }
    const dismiss = target.closest('[data-bs-dismiss="modal"]');
    if (dismiss) hideModal(dismiss.closest('.modal'));
  }, false);

  const sparkline = (values, width = 100, height = 20) => {
    const min = Math.min(...values);
    const max = Math.max(...values);
    const range = max - min || 1;
    const step = values.length > 1 ? width / (values.length - 1) : 0;
    const points = values
      .map((v, i) => `${(i * step).toFixed(1)},${(height - 1 - ((v - min) / range) * (height - 2)).toFixed(1)}`)
      .join(' ');
    return `<svg xmlns="http://www.w3.org/2000/svg" width="${width}" height="${height}" ` +
      `viewBox="0 0 ${width} ${height}"><polyline fill="none" stroke="currentColor" ` +
      `stroke-width="1.5" points="${points}"/></svg>`;
  };

  const parseAbi = (abi) => {
    if (typeof abi === 'string') {
      try { abi = JSON.parse(abi); } catch { return []; }
    }
    return Array.isArray(abi) ? abi : [];
  };

  const decodeBase64 = (data) => {
    const bin = atob(String(data).trim());
    const bytes = new Uint8Array(bin.length);
    for (let i = 0; i < bin.length; i++) bytes[i] = bin.charCodeAt(i);
    return bytes;
  };

  // Near stand-in: exported function names per deployed account.
  const nearContracts = new Map();

  window.MyLib = {
    ShowSpinner(text) {
      showOverlay(text, 'mylib-busy');
    },

    HideSpinner(text, ok) {
      if (text == null || text === '') { hideOverlay(); return; }
      showOverlay(text, ok ? 'mylib-ok' : 'mylib-error');
    },

    ShowMessage(text) {
      showOverlay(text, 'mylib-info');
    },

    CloseAllModals() {
      hideOverlay();
      document.querySelectorAll('.modal').forEach(hideModal);
    },

    UpdateSparkLines() {
      document.querySelectorAll('span.inlinesparkline').forEach((span) => {
        const raw = span.dataset.values ?? span.textContent;
        const values = raw.split(',').map((s) => s.trim()).filter((s) => s !== '').map(Number);
        if (values.length === 0 || values.some((v) => !Number.isFinite(v))) return;
        span.dataset.values = values.join(',');
        span.title = span.dataset.values;
        span.innerHTML = sparkline(values);
      });
    },

    OpenForPrint(html) {
      const win = window.open('', '_blank');
      if (win && win.document) {
        win.document.open();
        win.document.write(html);
        win.document.close();
        win.focus();
        win.print();
        return;
      }
      // Popup blocked: print through an invisible iframe instead.
      const frame = document.createElement('iframe');
      frame.style.cssText = 'position:fixed;right:0;bottom:0;width:0;height:0;border:0;visibility:hidden';
      document.body.appendChild(frame);
      const doc = frame.contentWindow.document;
      doc.open();
      doc.write(html);
      doc.close();
      frame.contentWindow.focus();
      frame.contentWindow.print();
      setTimeout(() => frame.remove(), 60000);
    },

    async EthereumDeploy(network, abi, bytecode) {
      const code = bytecode && typeof bytecode === 'object' ? bytecode.object : bytecode;
      if (!code || !String(code).trim()) throw new Error('Cannot deploy contract: bytecode is empty');
      const digest = await sha256(`${network}:${code}`);
      return '0x' + hex(digest.slice(0, 20));
    },

    async RunMethodEthereum(network, abi, address, method, args) {
      const found = parseAbi(abi).some((e) => e && e.type === 'function' && e.name === method);
      if (!found) return { item: null, error: `Method ${method} not found in contract ABI` };
      return { item: await fakeTxHash(`${address}${method}${JSON.stringify(args)}`), error: null };
    },

    async DeployContractFromJson(network, account, data) {
      if (!data) throw new Error('Cannot deploy contract: no wasm data');
      let bytes;
      try { bytes = decodeBase64(data); } catch { throw new Error('Cannot deploy contract: data is not base64'); }
      const magic = [0x00, 0x61, 0x73, 0x6d];
      if (bytes.length < 8 || magic.some((b, i) => bytes[i] !== b)) {
        throw new Error('Cannot deploy contract: data is not a wasm module');
      }
      let exports = [];
      try {
        const module = await WebAssembly.compile(bytes);
        exports = WebAssembly.Module.exports(module).filter((e) => e.kind === 'function').map((e) => e.name);
      } catch (e) {
        throw new Error('Cannot deploy contract: invalid wasm module (' + e.message + ')');
      }
      nearContracts.set(account, new Set(exports));
      return account;
    },

    async RunMethod(network, contract, signer, method, args) {
      const exports = nearContracts.get(contract);
      if (!exports || !exports.has(method)) return { item: null, error: `Method ${method} not found in contract` };
      return { item: await fakeTxHash(`${contract}${signer}${method}${JSON.stringify(args)}`), error: null };
    },
  };
})();
