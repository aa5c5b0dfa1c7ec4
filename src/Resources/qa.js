'use strict';
// The QA suites that MainForm's QA runs evaluate (../shared/bridge.md): runSmokeTests (--smoke-test),
// runDiscoIntegrationTests and runReportedRegressionTests (--disco-test, after MainForm imported the track), and
// runRecoveryTests (--recovery-test). Each drives the app only through the bridge, as the page does, and returns
// {passed, steps: [{name, ok, saw}]}; the disco and recovery suites throw when a step failed, so MainForm's report
// says passed: false. They use app.js's functions and state.

// qa.js loads before app.js (so the suites exist when MainForm starts one); the QA-only answers are added once both have run.
window.addEventListener('DOMContentLoaded', () => expose({ receiveExportInfo() {}, testAudioMade() {}, receiveRecoveryCheck() {} }));

/** Resolves with the next call of one of the named window functions (that matches), after start() has run. */
function qaWait(names, start, matches = () => true, timeoutMs = 600000) {
  const wanted = names.split('|');
  return new Promise((resolve, reject) => {
    const timer = setTimeout(() => { off(); reject(new Error(`no ${names} came`)); }, timeoutMs);
    const off = listen((name, args) => {
      if (wanted.includes(name) && matches(...args)) { clearTimeout(timer); off(); resolve({ name, args }); }
    });
    start?.();
  });
}

function expect(condition, text) { if (!condition) throw new Error(text); }

async function qaSuite(steps, throwOnFailure) {
  const result = { passed: true, steps: [] };
  for (const [name, step] of steps) {
    try { result.steps.push({ name, ok: true, saw: await step() ?? null }); }
    catch (e) { result.passed = false; result.steps.push({ name, ok: false, saw: String(e?.message || e) }); }
    post('testProgress', { step: name, passed: result.passed });
  }
  if (throwOnFailure && !result.passed) throw new Error(JSON.stringify(result));
  return result;
}

/** Saves settings; resolves with the answer to this save (receiveSettings with saved, or settingsError). */
const saveSettingsAndWait = (fields) => qaWait('receiveSettings|settingsError', () => post('saveSettings', fields), (answer) => typeof answer === 'string' || answer.saved);
/** The suites' first step: no background split may start and get in the way of the jobs they run. */
async function quietSettings() {
  const r = await saveSettingsAndWait({ provider: 'local', outputUID: '', backgroundStems: false });
  expect(r.name === 'receiveSettings', r.args[0]);
  return 'background stems off';
}

async function runSmokeTests() {
  window.testMode = true;
  return qaSuite([
    ['settings round trip', async () => {
      const got = await qaWait('receiveSettings', () => post('settings'));
      const saved = await saveSettingsAndWait({ provider: 'local', outputUID: '', exportSuffix: '(QA)', audioBuffer: 'large' });
      expect(saved.name === 'receiveSettings' && saved.args[0].saved && saved.args[0].exportSuffix === '(QA)' && saved.args[0].audioBuffer === 'large', `saved: ${JSON.stringify(saved.args)}`);
      const refused = await saveSettingsAndWait({ provider: 'local', outputUID: 'not-connected' });
      expect(refused.name === 'settingsError' && refused.args[0] === 'This audio output is disconnected.', `a disconnected output: ${refused.args[0]}`);
      return { devices: got.args[0].devices.map((d) => d.name), refused: refused.args[0] };
    }],
    ['native output on the virtual test device', async () => {
      const saved = await saveSettingsAndWait({ provider: 'local', outputUID: 'virtual-test-output' });
      expect(saved.name === 'receiveSettings', `the virtual output was refused: ${saved.args[0]}`);
      if (window.smokeFixture) {
        S.mix = { id: crypto.randomUUID(), name: 'Smoke', tracks: [{ id: window.smokeFixture, name: 'Fixture', role: 'Backing', gain: 0 }] };
        S.demo = true; // the smoke mix is never saved
        renderMix();
      } else loadDemo();
      play();
      await sleep(2000);
      const token = playback?.token, stats = (await qaWait('receiveOutputStats', () => post('outputStats'))).args[0];
      stop(true);
      expect(stats.device === 'Virtual test output' && stats.token === token, `device ${stats.device}, token ${stats.token}`);
      expect(stats.framesPlayed > 0 && stats.framesReceived >= stats.framesPlayed, `frames ${JSON.stringify(stats)}`);
      return stats;
    }],
    ['library view', async () => {
      const info = (await qaWait('receiveLibrary', () => post('libraryInfo', { keep: keepIDs(), current: S.mix.id }))).args[0];
      expect(typeof info.total === 'number' && Array.isArray(info.empty), 'no library info');
      return { total: info.total, unused: info.unusedCount, bin: info.bin };
    }],
    ['WAV export', async () => {
      post('testExport', { format: 'wav', options: null });
      const done = await qaWait('exportDone|nativeError', sendExport);
      expect(done.name === 'exportDone' && done.args[0] === 'export-smoke.wav', `export: ${done.args[0]}`);
      return done.args[0];
    }],
    ['best model download refuses a file that is not the official one', async () => {
      if (!window.qaModelSource) return 'no test source';
      const end = await qaWait('bestModelState', () => post('bestModel', { step: 'download', testSource: window.qaModelSource }),
        (state) => !!state.error || state.installed);
      expect(!end.args[0].installed && end.args[0].error === 'The download didn’t match the official model, so it wasn’t used.', `state: ${JSON.stringify(end.args[0])}`);
      return end.args[0].error;
    }],
  ]);
}

async function runDiscoIntegrationTests() {
  let warpedID, stems;
  const d = () => S.mix.disco;
  const warpTo = async (mode) => {
    $('#target-bpm').value = Math.round(d().analysis.bpm) + 4;
    $('#warp-mode').value = mode;
    const r = await qaWait('receiveWarped|receivePreparedStems|nativeError', warp);
    expect(r.name !== 'nativeError', r.args[0]);
    return r;
  };
  return qaSuite([
    ['settings', quietSettings],
    ['analyse', async () => {
      const r = await qaWait('receiveAnalysis|nativeError', analyse);
      expect(r.name === 'receiveAnalysis', r.args[0]);
      const a = r.args[0];
      expect(a.beats.length >= 8 && a.bpm >= 30 && a.bpm <= 240, `analysis: ${a.beats.length} beats at ${a.bpm}`);
      return { bpm: a.bpm, beats: a.beats.length, downbeat: a.downbeat };
    }],
    ['warp in groove mode', async () => {
      const r = await warpTo('groove'), meta = r.args[1], a = d().analysis;
      expect(r.name === 'receiveWarped' && meta.mode === 'groove' && meta.bpm === Math.round(a.bpm) + 4, JSON.stringify(meta));
      expect(Math.abs(meta.duration - a.duration * a.bpm / meta.bpm) < 0.01 * a.duration, `length ${meta.duration}`);
      warpedID = r.args[0][0].id;
      return meta;
    }],
    ['warp in grid mode', async () => {
      const r = await warpTo('grid');
      expect(r.name === 'receiveWarped' && r.args[1].mode === 'grid', JSON.stringify(r.args[1]));
      return r.args[1];
    }],
    ['split into stems', async () => {
      const r = await qaWait('receivePreparedStems|nativeError', split);
      expect(r.name === 'receivePreparedStems' && r.args[0].length === 4, r.args[0]);
      stems = stemIDs();
      return r.args[0].map((s) => s.role);
    }],
    ['re-time the stems', async () => {
      const r = await warpTo('grid');
      expect(r.name === 'receivePreparedStems' && r.args[0].length === 4 && !r.args[0].some((s) => stems.includes(s.id)), 'the stems were not re-timed');
      return r.args[0].map((s) => s.role);
    }],
    ['DJ edit', async () => {
      $('#edit-bars').value = '4';
      // Keep and Discard show only between the edit and the choice.
      const shown = () => getComputedStyle($('#edit-result')).display !== 'none';
      expect(!shown(), 'Keep and Discard show before an edit');
      const r = await qaWait('receiveDJEdit|djEditFailed|nativeError', djEdit);
      expect(r.name === 'receiveDJEdit' && r.args[0].length === 4 && shown(), r.args[0]);
      $('#edit-keep').click();
      expect(!shown(), 'Keep and Discard stay after Keep');
      return r.args[2];
    }],
    ['export of the warped track', async () => {
      post('testExport', { format: 'wav', options: null });
      const done = await qaWait('exportDone|nativeError', () => post('exportWarped', { id: warpedID }));
      expect(done.name === 'exportDone', done.args[0]);
      const info = await qaWait('receiveExportInfo|nativeError', () => post('testExportInfo', { reference: warpedID }));
      expect(info.name === 'receiveExportInfo' && info.args[0].referenceError < 2e-4, JSON.stringify(info.args[0]));
      return info.args[0];
    }],
  ], true);
}

async function runReportedRegressionTests() {
  const source = S.mix.disco.sourceID;
  const warpRefused = (fields, expected) => async () => {
    const r = await qaWait('nativeError|receiveWarped|receivePreparedStems', () => post('warpTrack', {
      sourceID: source, mode: 'groove', beatOffsets: [], beatTimes: [], anchorBeats: [], barResets: [], stemIDs: [],
      jobID: 'qa-refused', background: false, ...fields,
    }));
    expect(r.name === 'nativeError' && r.args[0] === expected, `saw ${r.name}: ${r.args[0]}`);
    return r.args[0];
  };
  return qaSuite([
    ['settings', quietSettings],
    ['a tempo outside 30-240 BPM', warpRefused({ bpm: 29.9 }, 'Choose a target tempo between 30 and 240 BPM.')],
    // The tempo check was mended for net48 (double.IsFinite): a tempo that is not a number is still refused.
    ['a tempo that is not a number', warpRefused({ bpm: 'NaN' }, 'Choose a target tempo between 30 and 240 BPM.')],
    ['stems that are not four', warpRefused({ bpm: 120, stemIDs: [source, source] }, 'Split the stems again.')],
    ['warping before the beats were found', warpRefused({ bpm: 120 }, 'Find the source beats before warping.')],
    ['a DJ edit without its four stems', async () => {
      const r = await qaWait('djEditFailed|receiveDJEdit', () => post('djEdit', {
        jobID: 'qa-edit', stems: ['drums', 'bass', 'other'].map((role) => ({ id: source, role })), bpm: 120, downbeat: 1, bars: 4, variant: 'beats',
      }));
      expect(r.name === 'djEditFailed' && r.args[0] === 'Split the stems first.', `saw ${r.name}: ${r.args[0]}`);
      return r.args[0];
    }],
    ['a second job while one runs', async () => {
      const finished = qaWait('receiveAnalysis|nativeError');
      const declined = await qaWait('backgroundDeclined', () => {
        post('analyseTrack', { sourceID: source, jobID: 'qa-analyse' });
        post('prepareStems', { id: source, jobID: 'qa-background', provider: 'local', cloudApproved: false, background: true });
      });
      await finished;
      return declined.args[0];
    }],
  ], true);
}

async function runRecoveryTests(record) {
  window.testMode = true;
  if (!record?.state) {
    // The run before the crash: a mix with a source track, autosaved, so a recovery record exists.
    return qaSuite([['a mix worth recovering', async () => {
      const id = crypto.randomUUID().toUpperCase();
      await qaWait('testAudioMade', () => post('testMakeAudio', { ids: [id], ageMinutes: 0 }));
      S.demo = false;
      S.mix = { id: crypto.randomUUID(), name: 'Before the crash', tracks: [{ id, name: 'Source', role: 'Backing', gain: 0 }], disco: { sourceID: id, name: 'Source' } };
      changed();
      for (let i = 0; i < 60; i++) {
        const r = await qaWait('receiveRecoveryCheck', () => post('testRecoveryState'));
        if (r.args[0].state?.id === S.mix.id) return { mix: S.mix.id };
        await sleep(250);
      }
      throw new Error('no recovery record was written');
    }]], true);
  }
  return qaSuite([
    ['the recovery is offered', () => {
      expect(!$('#recovery').hidden && $('#recovery-text').textContent.includes(record.state.name), 'no recovery offer');
      return $('#recovery-text').textContent;
    }],
    ['it restores the mix', () => {
      $('#recovery-restore').click();
      expect(S.mix.id === record.state.id && S.mix.tracks.length === record.state.tracks.length && S.mix.disco?.sourceID === record.state.disco.sourceID, 'the mix was not restored');
      return S.mix.name;
    }],
    ['the record is the crashed run\'s', async () => {
      const r = (await qaWait('receiveRecoveryCheck', () => post('testRecoveryState'))).args[0];
      expect(r.state?.id === record.state.id && r.cleanExit === false, JSON.stringify(r));
      return { cleanExit: r.cleanExit };
    }],
  ], true);
}
