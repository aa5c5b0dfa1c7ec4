'use strict';
// The app's one screen. It talks to MainForm only through bridge messages (post) and the window.* functions
// MainForm calls (see the handlers at the end). The conventions MainForm leaves open are kept here:
const RATE = 44100;                 // library WAVs: 44.1 kHz, stereo, 32-bit float
const CHUNK_FRAMES = 8192;          // frames per outputAudio message (64 KB, well under the 180000-character cap)
const AHEAD_SECONDS = 0.5;          // how far the stream to the native output runs ahead of real time
const BLOCK_FRAMES = 131072;        // frames fetched per audioasset:// byte range
const EXPORT_FRAMES = 262144;       // frames per exportChunk (1 MB of 16-bit PCM, under the 1500000-character cap)
const STEM_ROLES = ['Drums', 'Bass', 'Other', 'Vocals']; // track roles of the four stems; djEdit takes them lower-case
const BACKGROUND_RETRY_MS = 30000;  // when a declined background split is asked for again

const S = {
  mix: newMix(), mixes: [], settings: null, trial: null, job: null, bgJob: null, playing: false,
  demo: false, previews: [], edit: null, exporting: null, recovery: null, stats: null,
};
let playback = null, ackWaiter = null, saveTimer = null;

const $ = (selector) => document.querySelector(selector);
const esc = (text) => String(text ?? '').replace(/[&<>"']/g, (c) => `&#${c.charCodeAt(0)};`);
const sleep = (ms) => new Promise((resolve) => setTimeout(resolve, ms));
const dbToGain = (db) => Math.pow(10, (Number(db) || 0) / 20);
const megabytes = (bytes) => `${(bytes / 1048576).toFixed(1)} MB`;
function newMix() { return { id: crypto.randomUUID(), name: 'Untitled Mix', tracks: [] }; }
function post(action, fields = {}) { window.webkit.messageHandlers.bridge.postMessage({ action, ...fields }); }
function ask(question) { return window.testMode || confirm(question); }

// ---- Notices, progress and jobs -------------------------------------------------------------------------

function note(text, kind = '') {
  const div = document.createElement('div');
  div.className = `notice ${kind}`;
  div.textContent = text;
  const close = document.createElement('button');
  close.textContent = '×';
  close.className = 'link';
  close.onclick = () => div.remove();
  div.append(' ', close);
  $('#notices').prepend(div);
  while ($('#notices').children.length > 4) $('#notices').lastChild.remove();
}

function startJob(kind, background = false) {
  const job = { id: `${kind}-${crypto.randomUUID()}`, kind };
  if (background) S.bgJob = job; else S.job = job;
  showProgress(background ? null : 'Starting…', 0);
  return job.id;
}

/** Ends the job with that id; without one, the foreground job (or else the background one). */
function endJob(jobID = S.job ? null : S.bgJob?.id) {
  if (jobID && S.bgJob?.id === jobID) { S.bgJob = null; $('#background').hidden = true; }
  else { S.job = null; $('#progress').hidden = true; }
  renderDisco();
}

/** Runs a job now, or once a background job that would block it has been cancelled. */
function foreground(send) {
  if (!S.bgJob) { send(); return; }
  S.afterCancel = send;
  post('cancel');
}

function showProgress(text, fraction) {
  if (text === null) return;
  $('#progress').hidden = false;
  $('#progress-text').textContent = text;
  $('#progress-bar').value = Math.max(0, Math.min(1, fraction || 0));
}

// ---- The mix -----------------------------------------------------------------------------------------------

function mixState() {
  const state = { id: S.mix.id, name: S.mix.name, tracks: S.mix.tracks.map(({ id, name, role, gain, muted }) => ({ id, name, role, gain, muted: !!muted })) };
  if (S.mix.disco) state.disco = S.mix.disco;
  return state;
}

function changed() {
  renderMix();
  if (S.demo) return;
  clearTimeout(saveTimer);
  saveTimer = setTimeout(() => post('save', { state: mixState(), quiet: true }), 1500);
}

function addTracks(items, extra = {}) {
  for (const item of items) S.mix.tracks.push({ gain: 0, role: 'Backing', ...item, ...extra });
  changed();
}

function loadMix(state) {
  stop(false);
  S.demo = false;
  S.mix = { tracks: [], ...JSON.parse(JSON.stringify(state)) };
  changed();
}

function stemIDs() {
  const stems = S.mix.disco?.stems;
  return stems ? STEM_ROLES.map((role) => stems[role.toLowerCase()]) : [];
}

function renderMix() {
  $('#mix-name').value = S.mix.name;
  $('#tracks tbody').innerHTML = S.mix.tracks.map((t, i) => `<tr>
    <td>${esc(t.name)}</td><td>${esc(t.role)}</td>
    <td><input type="range" min="-24" max="6" step="0.5" value="${t.gain}" data-gain="${i}"> <span>${t.gain} dB</span></td>
    <td><input type="checkbox" data-mute="${i}" ${t.muted ? 'checked' : ''}></td>
    <td><button data-remove="${i}">Remove</button></td></tr>`).join('');
  $('#no-tracks').hidden = S.mix.tracks.length > 0;
  renderDisco();
}

function renderDisco() {
  const d = S.mix.disco;
  $('#disco').hidden = !d;
  if (!d) return;
  const busy = !!S.job;
  $('#source-name').textContent = d.name || '';
  const a = d.analysis;
  $('#analysis').textContent = a ? `${a.bpm.toFixed(1)} BPM, ${a.beats.length} beats, musical 1 at ${a.downbeat.toFixed(2)} s` : 'Beats not found yet.';
  $('#warp-result').textContent = d.warp ? `Warped to ${d.warp.bpm} BPM (${d.warp.mode}).` : '';
  $('#stems-state').textContent = d.stems ? 'Stems ready.' : S.bgJob?.kind === 'stems' ? 'Splitting in the background…' : S.previews.length ? `${S.previews.length} preview stems` : '';
  for (const id of ['#analyse', '#warp', '#split', '#dj-edit']) $(id).disabled = busy;
  $('#warp').disabled ||= !a;
  $('#dj-edit').disabled ||= !d.stems;
}

// ---- Playback: library WAVs read in byte ranges, mixed here, streamed to the native output ---------------

class TrackReader {
  constructor(track) { this.track = track; this.blocks = new Map(); }

  async open() {
    if (this.track.samples) { this.frames = this.track.samples.length / 2; return this; }
    const head = new DataView(await this.fetch(0, 65536));
    for (let pos = 12; pos + 8 <= head.byteLength;) {
      const id = String.fromCharCode(...new Uint8Array(head.buffer, pos, 4)), size = head.getUint32(pos + 4, true);
      if (id === 'data') { this.offset = pos + 8; this.frames = Math.floor(size / 8); return this; }
      pos += 8 + size + (size & 1);
    }
    throw new Error(`${this.track.name}: no audio found.`);
  }

  async fetch(start, end) {
    const response = await fetch(`audioasset://input/${this.track.id}?start=${start}&end=${end}`);
    if (!response.ok) throw new Error(`${this.track.name}: the audio could not be read (${response.status}).`);
    return response.arrayBuffer();
  }

  async block(n) {
    if (this.track.samples) return this.track.samples.subarray(n * BLOCK_FRAMES * 2, (n + 1) * BLOCK_FRAMES * 2);
    if (!this.blocks.has(n)) {
      const start = this.offset + n * BLOCK_FRAMES * 8;
      this.blocks.set(n, this.fetch(start, start + BLOCK_FRAMES * 8).then((b) => new Float32Array(b, 0, b.byteLength >> 2)));
      for (const key of this.blocks.keys()) if (key < n - 1) this.blocks.delete(key);
    }
    return this.blocks.get(n);
  }

  /** Adds frames from `start` into out, times gain. */
  async mixInto(out, start, frames, gain) {
    for (let done = 0; done < frames && start + done < this.frames;) {
      const at = start + done, n = Math.floor(at / BLOCK_FRAMES), block = await this.block(n);
      if ((n + 1) * BLOCK_FRAMES < this.frames) this.block(n + 1); // fetched ahead
      const from = (at - n * BLOCK_FRAMES) * 2, count = Math.min(frames - done, block.length / 2 - from / 2);
      if (count <= 0) break;
      for (let i = 0; i < count * 2; i++) out[done * 2 + i] += block[from + i] * gain;
      done += count;
    }
  }
}

function activeTracks() { return S.mix.tracks.filter((t) => !t.muted); }

async function openReaders(tracks) {
  const readers = await Promise.all(tracks.map((t) => new TrackReader(t).open()));
  return { readers, frames: Math.max(0, ...readers.map((r) => r.frames)) };
}

async function mixFrames(readers, start, frames) {
  const out = new Float32Array(frames * 2);
  for (const r of readers) await r.mixInto(out, start, frames, dbToGain(r.track.gain));
  return out;
}

function toBase64(bytes) {
  let text = '';
  for (let i = 0; i < bytes.length; i += 32768) text += String.fromCharCode(...bytes.subarray(i, i + 32768));
  return btoa(text);
}

async function play() {
  if (S.playing) return;
  try {
    const { readers, frames } = await openReaders(activeTracks());
    if (!frames) { note('Add a track to play.'); return; }
    const p = playback = { token: crypto.randomUUID(), readers, frames, pos: 0 };
    post('startOutput', { token: p.token, sampleRate: RATE, bufferFrames: S.settings?.audioBuffer === 'large' ? 8192 : 2048, testSilence: !!window.testMode });
    post('playback', { playing: true });
    S.playing = true;
    const t0 = performance.now();
    while (playback === p && p.pos < frames) {
      if (p.pos > ((performance.now() - t0) / 1000 + AHEAD_SECONDS) * RATE) { await sleep(25); continue; }
      const n = Math.min(CHUNK_FRAMES, frames - p.pos), out = await mixFrames(readers, p.pos, n);
      if (playback !== p) break;
      post('outputAudio', { token: p.token, base64: toBase64(new Uint8Array(out.buffer)) });
      p.pos += n;
      $('#position').textContent = `${(p.pos / RATE).toFixed(1)} / ${(frames / RATE).toFixed(1)} s`;
    }
    if (playback === p) { await sleep(AHEAD_SECONDS * 1000); if (playback === p) stop(false); }
  } catch (e) { stop(false); note(e.message, 'error'); }
}

function stop(fade = true) {
  if (!S.playing) return;
  S.playing = false;
  playback = null;
  post('stopOutput', { fade });
  post('playback', { playing: false });
}

// ---- Jobs on the source track -------------------------------------------------------------------------------

function analyse() {
  foreground(() => post('analyseTrack', { sourceID: S.mix.disco.sourceID, jobID: startJob('analyse') }));
}

function warp() {
  const d = S.mix.disco, bpm = Number($('#target-bpm').value), mode = $('#warp-mode').value;
  d.pendingWarp = { bpm, mode };
  foreground(() => post('warpTrack', {
    sourceID: d.sourceID, bpm, mode, firstIndex: d.analysis.firstIndex, beatOffsets: [], beatTimes: [], anchorBeats: [],
    barResets: [], stemIDs: stemIDs(), jobID: startJob('warp'), background: false,
  }));
}

function split() {
  const d = S.mix.disco;
  if (S.bgJob?.kind === 'stems') { // the user wants the stems that a background job is still making
    S.job = S.bgJob; S.bgJob = null;
    $('#background').hidden = true;
    showProgress('Splitting into stems…', 0);
    post('jobPriority');
    return;
  }
  const provider = S.settings?.provider || 'local';
  const cloudApproved = provider === 'mvsep' && ask('Upload this track to MVSEP to split it?');
  if (provider === 'mvsep' && !cloudApproved) return;
  post('prepareStems', { id: d.sourceID, jobID: startJob('stems'), provider, cloudApproved, background: false });
}

function maybeBackgroundStems() {
  const d = S.mix.disco;
  if (!d?.analysis || d.stems || S.job || S.bgJob || S.demo || !S.settings?.backgroundStems || S.settings.provider !== 'local') return;
  post('prepareStems', { id: d.sourceID, jobID: startJob('stems', true), provider: 'local', cloudApproved: false, background: true });
  renderDisco();
}

/** The tempo and musical 1 of the stems as they are now: after a warp with stems, the grid's. */
function stemTiming() {
  const d = S.mix.disco;
  return d.stemsWarped ? { bpm: d.warp.bpm, downbeat: d.warp.gridStart } : { bpm: d.analysis.bpm, downbeat: d.analysis.downbeat };
}

function djEdit() {
  const d = S.mix.disco, { bpm, downbeat } = stemTiming();
  foreground(() => post('djEdit', {
    jobID: startJob('edit'), stems: STEM_ROLES.map((role) => ({ id: d.stems[role.toLowerCase()], role: role.toLowerCase() })),
    bpm, downbeat, bars: Number($('#edit-bars').value), variant: $('#edit-variant').value,
    outro: $('#edit-outro').checked, bass: $('#edit-bass').checked, now: true,
  }));
}

function discardPreviews() {
  for (const id of S.previews) post('discardStemAudio', { id });
  S.previews = [];
}

function replaceStems(items) {
  const d = S.mix.disco, old = new Set(stemIDs());
  S.mix.tracks = S.mix.tracks.filter((t) => !old.has(t.id));
  // The stems add up to the track, so the track itself (and its warped copy) fall silent.
  for (const t of S.mix.tracks) if (t.id === d.sourceID || t.id === d.warpedID) t.muted = true;
  d.stems = {};
  for (const item of items) d.stems[String(item.role || item.name).toLowerCase()] = item.id;
  addTracks(items);
}

// ---- Export -------------------------------------------------------------------------------------------------

function exportMix() {
  if (!S.mix.tracks.length) { note('Add a track to export.'); return; }
  const format = $('#export-format').value, d = S.mix.disco, active = activeTracks();
  const only = active.length === 1 && d?.warpedID === active[0].id && Number(active[0].gain) === 0 ? active[0].id : null;
  const options = {};
  if (format === 'mp3') options.bitrate = 320;
  if (d?.warp) Object.assign(options, { title: S.mix.name, dj: { bpm: d.warp.bpm, firstBeat: d.warp.gridStart } });
  S.exporting = { warpedID: only };
  const name = `${S.mix.name} ${S.settings?.exportSuffix ?? ''}`.trim();
  post('exportChosen', { format, options: Object.keys(options).length ? options : null, name });
}

function wavHeader(dataBytes) {
  const v = new DataView(new ArrayBuffer(44));
  [[0, 'RIFF'], [8, 'WAVE'], [12, 'fmt '], [36, 'data']].forEach(([at, s]) => [...s].forEach((c, i) => v.setUint8(at + i, c.charCodeAt(0))));
  [[4, 36 + dataBytes], [16, 16], [24, RATE], [28, RATE * 4], [40, dataBytes]].forEach(([at, n]) => v.setUint32(at, n, true));
  [[20, 1], [22, 2], [32, 4], [34, 16]].forEach(([at, n]) => v.setUint16(at, n, true));
  return new Uint8Array(v.buffer);
}

/** Renders the mix offline: one normalization gain when its peak is above 1, then 16-bit PCM in acknowledged chunks. */
async function sendExport() {
  const job = S.exporting || {};
  S.exporting = null;
  if (job.warpedID) { post('exportWarped', { id: job.warpedID }); return; }
  try {
    showProgress('Rendering the export…', 0);
    const { readers, frames } = await openReaders(activeTracks());
    let peak = 0;
    for (let pos = 0; pos < frames; pos += EXPORT_FRAMES) {
      const out = await mixFrames(readers, pos, Math.min(EXPORT_FRAMES, frames - pos));
      for (const v of out) peak = Math.max(peak, Math.abs(v));
    }
    const gain = peak > 1 ? 0.99999976 / peak : 1;
    for (let pos = 0; pos < frames; pos += EXPORT_FRAMES) {
      const out = await mixFrames(readers, pos, Math.min(EXPORT_FRAMES, frames - pos));
      const pcm = new Int16Array(out.length);
      for (let i = 0; i < out.length; i++) pcm[i] = Math.max(-32768, Math.min(32767, Math.round(out[i] * gain * 32767)));
      let bytes = new Uint8Array(pcm.buffer);
      if (pos === 0) { const head = wavHeader(frames * 4); bytes = new Uint8Array([...head, ...bytes]); }
      const acked = new Promise((resolve, reject) => { ackWaiter = { resolve, reject }; });
      post('exportChunk', { base64: toBase64(bytes) });
      await acked;
      showProgress('Sending the export…', (pos + EXPORT_FRAMES) / frames);
    }
    post('exportFinish');
  } catch (e) {
    post('exportAbort');
    endJob();
    note(`The export stopped: ${e.message}`, 'error');
  }
}

function exportStems() {
  const ids = stemIDs().length ? stemIDs() : S.mix.tracks.map((t) => t.id);
  if (!ids.length) { note('Add a track to export.'); return; }
  post('exportStems', { ids, name: S.mix.name });
}

// ---- Library and settings ---------------------------------------------------------------------------------

function keepIDs() {
  return [...S.mix.tracks.map((t) => t.id), ...stemIDs(), ...(S.edit?.entries.map((e) => e.id) || [])].filter(Boolean);
}

function renderMixes() {
  $('#mixes').innerHTML = S.mixes.map((m) => `<li data-id="${esc(m.id)}"><input type="checkbox" data-check>
    <span class="name">${esc(m.name)}</span><span class="hint">${(m.tracks || []).length} tracks</span><br>
    <button data-act="load">Load</button> <button data-act="duplicateMix">Duplicate</button> <button data-act="renameMix">Rename</button>
    <button data-act="revealMix">Show</button> <button data-act="deleteMixes">Delete</button></li>`).join('') || '<li class="hint">No saved mixes yet.</li>';
}

function mixAction(act, id) {
  const mix = S.mixes.find((m) => m.id === id);
  if (act === 'renameMix') {
    const name = prompt('New name', mix?.name || '');
    if (name !== null) post('renameMix', { id, name });
  } else if (act === 'deleteMixes') {
    if (ask(`Move "${mix?.name}" and the audio only it uses to the bin?`)) post('deleteMixes', { ids: [id], keep: keepIDs() });
  } else post(act, { id });
}

function renderSettings() {
  const s = S.settings;
  if (!s) return;
  for (const r of document.querySelectorAll('[name=provider]')) r.checked = r.value === s.provider;
  $('#key-state').textContent = s.hasKey ? 'A key is stored.' : 'No key stored.';
  $('#quality').value = s.quality;
  $('#background-stems').checked = !!s.backgroundStems;
  $('#export-suffix').value = s.exportSuffix;
  $('#audio-buffer').value = s.audioBuffer;
  renderDevices(s.devices || []);
  renderBest(s.best);
}

function renderDevices(devices) {
  if (S.settings) S.settings.devices = devices;
  const uid = S.settings?.outputUID || '';
  $('#output').innerHTML = '<option value="">System default</option>' +
    devices.map((d) => `<option value="${esc(d.uid)}" ${d.uid === uid ? 'selected' : ''}>${esc(d.name)}</option>`).join('');
}

function renderBest(best) {
  if (!best) return;
  const hardware = { fast: 'your graphics card can run it', slow: 'it will run on the processor (slower)', checking: 'checking the graphics card…' }[best.hardware] || '';
  $('#best-state').textContent = best.downloading ? `Downloading the best model… ${Math.round(best.fraction * 100)}%`
    : best.installed ? `Best model installed; ${hardware}.` : best.error ? best.error : `Best model: ${megabytes(best.bytes)}; ${hardware}.`;
  $('#best-download').hidden = best.installed || best.downloading;
  $('#best-cancel').hidden = !best.downloading;
  $('#best-remove').hidden = !best.installed;
}

function saveSettings() {
  const key = $('#api-key').value.trim();
  $('#settings-error').textContent = '';
  post('saveSettings', {
    provider: document.querySelector('[name=provider]:checked')?.value || 'local', outputUID: $('#output').value,
    ...(key ? { apiKey: key } : {}), quality: $('#quality').value, backgroundStems: $('#background-stems').checked,
    exportSuffix: $('#export-suffix').value, audioBuffer: $('#audio-buffer').value,
  });
}

function renderTrial(trial) {
  S.trial = trial;
  $('#trial').textContent = `${trial.exportsLeft} of ${trial.limit} trial exports left`;
  $('#welcome-limit').textContent = trial.limit;
  $('#welcome').hidden = trial.welcomeSeen;
  $('#limit').hidden = trial.exportsLeft > 0;
}

function renderExports(list) {
  $('#exports').innerHTML = list.map((e) => `<li>${esc(e.name)} <span class="hint">${esc(e.kind)}</span>
    ${e.exists ? `<button data-reveal="${esc(e.path)}">Show</button>` : '<span class="hint">moved or deleted</span>'}</li>`).join('');
}

// ---- The demo: a mix of short tones the page makes itself ---------------------------------------------------

function loadDemo() {
  stop(false);
  const tone = (freq, beat) => {
    const samples = new Float32Array(RATE * 8 * 2);
    for (let i = 0; i < samples.length / 2; i++) {
      const t = i / RATE, env = beat ? Math.exp(-((t * 2) % 1) * 12) : 0.5;
      samples[2 * i] = samples[2 * i + 1] = 0.3 * env * Math.sin(2 * Math.PI * freq * t);
    }
    return samples;
  };
  S.demo = true;
  S.mix = { id: crypto.randomUUID(), name: 'Demo mix', tracks: [
    { id: 'demo-drums', name: 'Kick', role: 'Drums', gain: 0, samples: tone(55, true) },
    { id: 'demo-bass', name: 'Bass tone', role: 'Bass', gain: -3, samples: tone(110, false) },
    { id: 'demo-other', name: 'Pad tone', role: 'Other', gain: -6, samples: tone(440, false) },
  ] };
  renderMix();
}

// ---- Wiring -------------------------------------------------------------------------------------------------

const listeners = new Set();
/** Calls handler(name, args) after each window function MainForm calls (the QA suites listen this way). */
function listen(handler) { listeners.add(handler); return () => listeners.delete(handler); }

function expose(handlers) {
  for (const [name, fn] of Object.entries(handlers)) {
    window[name] = (...args) => {
      let result;
      try { result = fn(...args); } finally { for (const l of [...listeners]) l(name, args); }
      return result;
    };
  }
}

expose({
  receiveTrialState: renderTrial,
  trialLimitReached(trial) { endJob(); renderTrial(trial); note('The trial exports are used up.', 'error'); },
  receiveState(state, mixes) { if (state) loadMix(state); S.mixes = mixes || []; renderMixes(); },
  receiveMixes(mixes) { S.mixes = mixes || []; renderMixes(); },
  offerRecovery(record) {
    S.recovery = record;
    const name = record.state?.name || 'Untitled Mix';
    $('#recovery-text').textContent = record.cleanExit ? `Continue with "${name}"?` : `"${name}" was not closed properly.`;
    $('#recovery').hidden = false;
  },
  receiveSettings(settings) {
    S.settings = settings;
    renderSettings();
    if (settings.saved) { $('#api-key').value = ''; note('Settings saved.'); }
  },
  settingsError(text) { $('#settings-error').textContent = text; },
  bestModelState(state) { if (S.settings) S.settings.best = state; renderBest(state); },
  betterModelReady() { note('The best separation model is ready.'); },
  offerBestModel(offer) { $('#best-offer-size').textContent = megabytes(offer.bytes); $('#best-offer').hidden = false; },
  audioRouteChanged: renderDevices,
  outputError(text) { stop(false); note(`Audio output: ${text}`, 'error'); },
  receiveOutputStats(stats) { S.stats = stats; },
  nativeProgress(text, fraction, jobID) {
    if (jobID && S.bgJob?.id === jobID) { $('#background').hidden = false; $('#background').textContent = `In the background: ${text}`; }
    else showProgress(text, fraction);
  },
  nativeError(text) { ackWaiter?.reject(new Error(text)); ackWaiter = null; endJob(); note(text, 'error'); },
  nativeCancelled() {
    const next = S.afterCancel;
    S.afterCancel = null;
    ackWaiter?.reject(new Error('Cancelled'));
    ackWaiter = null;
    discardPreviews();
    endJob();
    if (next) { next(); setTimeout(maybeBackgroundStems, BACKGROUND_RETRY_MS); } else note('Cancelled.');
  },
  importBusyNotice() { note('Wait for the current job to finish, or cancel it.'); },
  nativeDropHover(on) { document.body.classList.toggle('drop-hover', !!on); },
  receiveSource(items) {
    endJob();
    stop(false);
    const source = items[0];
    S.demo = false;
    S.mix = { id: crypto.randomUUID(), name: source.name, tracks: [], disco: { sourceID: source.id, name: source.name } };
    addTracks(items);
  },
  receiveTracks(items) { endJob(); addTracks(items); },
  separationComplete(items, name) { endJob(); discardPreviews(); if (S.mix.tracks.length === 0) S.mix.name = name; addTracks(items); },
  receivePreviewAnalysis(analysis) { showProgress(`Finding beats… about ${analysis.bpm.toFixed(1)} BPM so far`, $('#progress-bar').value); },
  receiveAnalysis(grid, jobID) {
    endJob(jobID);
    S.mix.disco.analysis = grid;
    $('#target-bpm').value = Math.round(grid.bpm * 10) / 10;
    changed();
    maybeBackgroundStems();
  },
  receiveWarped(entries, metadata, jobID) {
    endJob(jobID);
    const d = S.mix.disco;
    d.warp = { ...metadata, ...(d.pendingWarp || {}) };
    delete d.pendingWarp;
    d.warpedID = entries[0].id;
    for (const t of S.mix.tracks) if (t.id === d.sourceID) t.muted = true;
    addTracks(entries);
  },
  receiveStemProgress(obj, jobID) { if (S.job?.id === jobID) showProgress(`Splitting: ${obj.role} ready`, $('#progress-bar').value); },
  receiveStemAudio(chunk) { S.previews.push(chunk.id); renderDisco(); },
  receivePreparedStems(items, jobID) {
    const d = S.mix.disco;
    endJob(jobID);
    discardPreviews();
    if (d.pendingWarp && jobID?.startsWith('warp-')) {
      // Re-timed stems come without metadata: the grid keeps the musical 1 in place, groove scales it.
      const { bpm, mode } = d.pendingWarp, a = d.analysis;
      d.warp = { bpm, mode, gridStart: mode === 'grid' ? a.downbeat : a.downbeat * a.bpm / bpm };
      d.stemsWarped = true;
      delete d.pendingWarp;
    }
    replaceStems(items.map((item) => ({ ...item, role: item.role || 'Backing' })));
  },
  backgroundDeclined(jobID) {
    if (S.bgJob?.id === jobID) endJob(jobID);
    setTimeout(maybeBackgroundStems, BACKGROUND_RETRY_MS);
  },
  receiveDJEdit(entries, analysis, edit, jobID) {
    endJob(jobID);
    S.edit = { entries, edit };
    $('#edit-text').textContent = `DJ edit: ${edit.variant}, ${edit.bars} bars${edit.outro ? ' with an outro' : ''} (${edit.roles.join(', ')}).`;
    $('#edit-result').hidden = false;
  },
  djEditFailed(text, jobID) { endJob(jobID); note(`DJ edit: ${text}`, 'error'); },
  receiveLibrary(info) {
    $('#library').hidden = false;
    $('#library-text').textContent = `${megabytes(info.total)} of audio; ${info.unusedCount} unused files (${megabytes(info.unusedBytes)}); ${info.empty.length} empty mixes.`;
  },
  mixesDeleted(r) { note(`Moved ${r.count} mix${r.count === 1 ? '' : 'es'} to the bin (${megabytes(r.bytes)} freed).`); },
  libraryCleaned(r) { note(`Cleaned up ${r.files} unused files (${megabytes(r.bytes)}) and ${r.empty} empty mixes.`); $('#library').hidden = true; },
  mixDuplicated() { note('Mix duplicated.'); },
  beginExport() { sendExport(); },
  exportAck() { ackWaiter?.resolve(); ackWaiter = null; },
  exportWaiting() { note('The export starts when the current job is done.'); },
  exportBusy() { note('Another export or job is still running.', 'error'); },
  encodingProgress(format) { showProgress(`Encoding ${format}…`, 0.5); },
  exportDone(fileName, dj) {
    endJob();
    const handed = { added: ' and added to VirtualDJ', pending: '; VirtualDJ gets its tempo once it is closed' }[dj?.status] || '';
    note(`Exported ${fileName}${handed}.`);
  },
  receiveExports: renderExports,
  mixStemsExported(n) { note(`Exported the stems of ${n} mix${n === 1 ? '' : 'es'}.`); },
  virtualdjAdded(count) { note(`VirtualDJ now knows the tempo of ${count} export${count === 1 ? '' : 's'}.`); },
});
window.loadDemo = loadDemo;
window.prepareQuitState = () => (S.demo ? null : mixState());

const clicks = {
  '#upgrade': () => post('settingsLink', { kind: 'upgrade' }),
  '#limit-upgrade': () => post('settingsLink', { kind: 'upgrade' }),
  '#welcome-dismiss': () => post('trialWelcomeDismiss'),
  '#theme': () => {
    const theme = document.documentElement.dataset.theme === 'light' ? 'dark' : 'light';
    document.documentElement.dataset.theme = theme;
    post('theme', { theme });
  },
  '#open-settings': () => { $('#settings-error').textContent = ''; post('settings'); $('#settings').showModal(); },
  '#settings-close': () => $('#settings').close(),
  '#settings-save': saveSettings,
  '#remove-key': () => post('saveSettings', { provider: 'local', outputUID: S.settings?.outputUID || '', removeKey: true, quality: $('#quality').value }),
  '#best-download': () => post('bestModel', { step: 'download' }),
  '#best-cancel': () => post('bestModel', { step: 'cancel' }),
  '#best-remove': () => post('bestModel', { step: 'remove' }),
  '#best-offer-download': () => { $('#best-offer').hidden = true; post('bestOffer', { answer: 'download' }); },
  '#best-offer-later': () => { $('#best-offer').hidden = true; post('bestOffer', { answer: 'later' }); },
  '#recovery-restore': () => { $('#recovery').hidden = true; loadMix(S.recovery.state); },
  '#recovery-discard': () => { $('#recovery').hidden = true; post('discardRecovery'); },
  '#cancel': () => post('cancel'),
  '#save': () => {
    if (S.demo) { note('The demo mix is not saved.'); return; }
    clearTimeout(saveTimer);
    post('save', { state: mixState(), quiet: false });
  },
  '#new-mix': () => { stop(false); S.demo = false; S.mix = newMix(); renderMix(); },
  '#import-track': () => post('importTrack'),
  '#import-stems': () => post('import'),
  '#separate-file': () => post('separate'),
  '#play': play,
  '#stop': () => stop(true),
  '#analyse': analyse,
  '#warp': warp,
  '#split': split,
  '#dj-edit': djEdit,
  '#edit-keep': () => { $('#edit-result').hidden = true; replaceStems(S.edit.entries); S.edit = null; },
  '#edit-discard': () => { $('#edit-result').hidden = true; post('discardDJEdit', { ids: S.edit.entries.map((e) => e.id), mix: S.mix.id }); S.edit = null; },
  '#export': exportMix,
  '#export-stems': exportStems,
  '#library-info': () => post('libraryInfo', { keep: keepIDs(), current: S.mix.id }),
  '#clean-library': () => { if (ask('Move unused audio and empty mixes to the bin?')) post('cleanLibrary', { keep: keepIDs(), current: S.mix.id }); },
  '#open-library': () => post('library'),
  '#export-selected-stems': () => {
    const groups = [...document.querySelectorAll('#mixes [data-check]:checked')].map((box) => S.mixes.find((m) => m.id === box.closest('li').dataset.id))
      .map((m) => ({ ids: m.tracks.map((t) => t.id), names: m.tracks.map((t) => t.name), name: m.name }));
    if (groups.length) post('exportMixStems', { groups }); else note('Check the mixes whose stems you want.');
  },
};
for (const [selector, handler] of Object.entries(clicks)) $(selector).addEventListener('click', handler);
for (const link of document.querySelectorAll('[data-link]')) link.addEventListener('click', () => post('settingsLink', { kind: link.dataset.link }));
$('#mix-name').addEventListener('change', (e) => { S.mix.name = e.target.value.trim() || 'Untitled Mix'; changed(); });
$('#tracks').addEventListener('input', (e) => {
  const gain = e.target.dataset.gain;
  if (gain !== undefined) { S.mix.tracks[gain].gain = Number(e.target.value); e.target.nextElementSibling.textContent = `${e.target.value} dB`; }
});
$('#tracks').addEventListener('change', (e) => {
  const { gain, mute } = e.target.dataset;
  if (mute !== undefined) S.mix.tracks[mute].muted = e.target.checked;
  if (gain !== undefined || mute !== undefined) changed();
});
$('#tracks').addEventListener('click', (e) => {
  const index = e.target.dataset.remove;
  if (index !== undefined) { S.mix.tracks.splice(Number(index), 1); changed(); }
});
$('#mixes').addEventListener('click', (e) => { if (e.target.dataset.act) mixAction(e.target.dataset.act, e.target.closest('li').dataset.id); });
$('#exports').addEventListener('click', (e) => { if (e.target.dataset.reveal) post('revealExport', { path: e.target.dataset.reveal }); });
document.addEventListener('dragover', (e) => { e.preventDefault(); document.body.classList.add('drop-hover'); });
document.addEventListener('dragleave', () => document.body.classList.remove('drop-hover'));
document.addEventListener('drop', (e) => {
  e.preventDefault();
  document.body.classList.remove('drop-hover');
  const files = [...(e.dataTransfer?.files || [])];
  if (files.length) window.chrome.webview.postMessageWithAdditionalObjects({ action: 'webFileDrop' }, files);
});

renderMix();
renderMixes();
post('ready');
post('settings');
post('exports');
post('bestOffer', { answer: 'check' });
