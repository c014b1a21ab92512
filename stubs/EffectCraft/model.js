// Stand-in for EffectCraft, the compositing application that Navy drives (not rebuilt here): the open project
// and the object model that Navy's scripts run against, shared by the application's control port
// (effectcraft.js) and the command-line renderer (effectcraft-cli.exe). Rendering goes to ffmpeg, whose
// test source stands in for the compositor.
'use strict';
const fs = require('fs'), path = require('path'), vm = require('vm'), { execFileSync } = require('child_process');
const UNITS = 254016000000;
const effects = JSON.parse(fs.readFileSync(path.join(__dirname, 'effects.json'), 'utf8')).effects;

// Sources are kept absolute in memory, so that a saved copy elsewhere still finds them.
function load(file) {
  const data = JSON.parse(fs.readFileSync(file, 'utf8'));
  for (const item of data.items) for (const layer of item.layers || []) if (layer.source) layer.source = path.resolve(path.dirname(file), layer.source);
  data.renderQueue = data.renderQueue || [];
  return data;
}
function save(data, file) { fs.writeFileSync(file, JSON.stringify(data, null, 1)); }

function expose(target, data, read, write) {
  for (const key of read) Object.defineProperty(target, key, { enumerable: true, get: () => data[key] });
  for (const key of write) Object.defineProperty(target, key, { enumerable: true, get: () => data[key], set: v => { data[key] = v; } });
  return target;
}
function param(p) {
  return expose({ setValue(v) { p.value = v; }, get numKeys() { return (p.keys || []).length; }, get expressionEnabled() { return !!p.expression; } }, p, ['value'], []);
}
function effect(fx) {
  return expose({ property: id => Object.prototype.hasOwnProperty.call(fx.params, id) ? param(fx.params[id]) : null }, fx, ['matchName'], ['name']);
}
function parade(list) {
  return {
    get numProperties() { return list.length; },
    property(key) { const fx = typeof key === 'number' ? list[key - 1] : list.find(f => f.name === key || f.matchName === key); return fx ? effect(fx) : null; },
    addProperty(matchName) {
      const installed = effects.find(e => e.id === matchName);
      if (!installed) throw new Error('Effect is not installed: ' + matchName);
      const fx = { matchName, name: installed.name, params: {} };
      for (const p of installed.params) fx.params[p.id] = { value: p.value };
      list.push(fx);
      return effect(fx);
    }
  };
}
function layer(l) {
  return expose({ property: name => name === 'ADBE Effect Parade' && l.effects ? parade(l.effects) : null }, l, ['id', 'name', 'locked'], ['solo', 'audioEnabled']);
}
function comp(c) {
  return expose({ get layers() { return c.layers.map(layer); }, get numLayers() { return c.layers.length; }, layer: j => c.layers[j - 1] ? layer(c.layers[j - 1]) : null },
    c, ['id', 'name', 'duration', 'frameRate', 'width', 'height'], ['workAreaStart', 'workAreaDuration']);
}

function ffmpeg(args) { execFileSync('ffmpeg', ['-hide_banner', '-nostdin', '-y', '-v', 'error', ...args], { stdio: ['ignore', 'ignore', 'pipe'] }); }

// The comp's audio from a to b: its playing layers' sources mixed over silence, as ffmpeg inputs from index `first`.
function audioGraph(c, a, b, rate, layout, first) {
  const soloed = c.layers.some(l => l.solo), playing = c.layers.filter(l => l.source && l.audioEnabled !== false && (!soloed || l.solo));
  const inputs = ['-f', 'lavfi', '-t', String(b - a), '-i', `anullsrc=r=${rate}:cl=${layout}`];
  for (const l of playing) inputs.push('-ss', String(a), '-t', String(b - a), '-i', l.source);
  const labels = [0, ...playing.map((l, k) => k + 1)].map(k => `[${first + k}:a]aresample=${rate},aformat=channel_layouts=${layout}[a${k}]`);
  return [...inputs, '-filter_complex', labels.join(';') + ';' + labels.map((x, k) => `[a${k}]`).join('') +
    `amix=inputs=${labels.length}:duration=first:normalize=0[mix]`, '-map', '[mix]', '-c:a', 'pcm_s16le', '-ar', String(rate)];
}

function open(data, options) {
  const undo = [];
  const compById = id => data.items.find(i => i.id === id);
  const span = it => {
    const c = compById(it.comp), t = it.timeSpan || { kind: 'Comp' };
    return t.kind === 'WorkArea' ? [c.workAreaStart, c.workAreaStart + c.workAreaDuration] : t.kind === 'Custom' ? [t.start, t.end] : [0, c.duration];
  };
  const fps = it => it.frameRate || compById(it.comp).frameRate;
  const frames = it => { const [a, b] = span(it); return Math.round((b - a) * fps(it)); };
  const queueItem = (index) => { const it = data.renderQueue[index - 1]; if (!it) throw new Error('No render queue item ' + index); return it; };
  function render(it, index) {
    const c = compById(it.comp), [a, b] = span(it), n = frames(it), out = path.resolve(it.output);
    const rate = it.sampleRate || 48000, layout = it.audioChannels === 'mono' ? 'mono' : 'stereo';
    if (options.gpu) {
      const inflight = Number(process.env.EFFECTCRAFT_GPU_INFLIGHT || 1), capacity = Number(process.env.EFFECTCRAFT_STUB_GPU_FRAMES || Infinity);
      if (inflight > capacity) { process.stderr.write(`Out of Memory: ${inflight} frames in flight, the GPU holds ${capacity}.\n`); throw new Error('Out of Memory'); }
    }
    fs.mkdirSync(path.dirname(out), { recursive: true });
    if (it.format === 'wav') ffmpeg([...audioGraph(c, a, b, rate, layout, 0), out]);
    // The test source from a (its clock reads a on the first frame; -ss 0 would start it a frame late), in a movie
    // timescale that holds whole frames, so that each block's movie carries its exact duration.
    else ffmpeg([...(a > 0 ? ['-ss', String(a)] : []), '-f', 'lavfi', '-i', `testsrc2=s=${c.width}x${c.height}:r=${fps(it)}:d=${b + 1 / fps(it)}`,
      ...(it.audio === 'On' ? audioGraph(c, a, b, rate, layout, 1) : []), '-map', '0:v', '-frames:v', String(n), '-c:v', 'prores_ks',
      '-movie_timescale', String(Math.round(fps(it) * 1000)), out]);
    return { index, status: 'Done', frames: n };
  }
  const commands = {
    'renderQueue.list': () => ({ items: data.renderQueue.map((it, i) => {
      const c = compById(it.comp), [a, b] = span(it);
      return { index: i + 1, render: !!it.render, comp: it.comp, compName: c.name, frames: frames(it), width: c.width, height: c.height,
        outputModules: it.outputModules || 1, output: { format: it.format, audio: it.audio || 'Off', path: it.output },
        settings: { field_render: it.fieldRender || 'Off', pulldown: it.pulldown || 'Off', time_span: { kind: (it.timeSpan || { kind: 'Comp' }).kind, start: a * UNITS, end: b * UNITS },
          frame_rate: fps(it), skip_existing: !!it.skipExisting } };
    }) }),
    'renderQueue.setRender': p => { queueItem(p.index).render = !!p.render; return {}; },
    'renderQueue.setRenderSettings': p => {
      const it = queueItem(p.index);
      it.timeSpan = p.timeSpan === 'custom' ? { kind: 'Custom', start: p.start, end: p.end } : { kind: 'WorkArea' };
      it.skipExisting = !!p.skipExisting; return {};
    },
    'renderQueue.setOutputModule': p => { const it = queueItem(p.index); it.output = p.output; it.audio = p.audio === 'on' ? 'On' : 'Off'; if (p.format) it.format = p.format; return {}; },
    'renderQueue.add': p => {
      data.renderQueue.push({ render: true, comp: data.activeComp, format: p.format, output: p.output, audio: 'On', timeSpan: { kind: p.timeSpan === 'workArea' ? 'WorkArea' : 'Comp' },
        sampleRate: p.sampleRate, audioChannels: p.audioChannels });
      return { index: data.renderQueue.length };
    },
    'renderQueue.remove': p => { queueItem(p.index); data.renderQueue.splice(p.index - 1, 1); return {}; },
    'renderQueue.render': () => ({ items: data.renderQueue.map((it, i) => it.render ? render(it, i + 1) : null).filter(x => x) }),
    'file.saveCopy': p => { save(data, p.path); return { path: p.path }; },
    'edit.undo': () => { if (undo.length) { const before = undo.pop(); for (const k of Object.keys(data)) delete data[k]; Object.assign(data, before); } return {}; },
    'effect.plugins.load': p => ({ loaded: fs.existsSync(p.folder) ? fs.readdirSync(p.folder) : [], errors: [] })
  };
  const app = {
    project: { get numItems() { return data.items.length; }, item: i => data.items[i - 1] ? comp(data.items[i - 1]) : null,
      get activeItem() { const c = compById(data.activeComp); return c ? comp(c) : null; } },
    beginUndoGroup() { undo.push(JSON.parse(JSON.stringify(data))); },
    endUndoGroup() {},
    run(command, params) { if (!commands[command]) throw new Error('Unknown command: ' + command); return commands[command](params || {}); }
  };
  return {
    commands,
    script(code, name) {
      try { return { ok: true, result: String(vm.runInContext(code, vm.createContext({ app }), { filename: name || 'script' })) }; }
      catch (e) { return { ok: false, error: { message: e && e.message !== undefined ? String(e.message) : String(e) } }; }
    }
  };
}

module.exports = { load, save, open, effects, ffmpeg };
