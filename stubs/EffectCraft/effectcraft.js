// Stand-in for the EffectCraft application's control port, which Navy Console and AutoBeatMaker talk to:
//   node effectcraft.js --control PORT --project FILE.ecproj [--log FILE]
// One JSON line in ({id, method, params}), one out ({id, ok, result} or {id, ok: false, error}), on 127.0.0.1 only.
// Scripts that succeed are written back to the project file; preferences live in ApplicationData/EffectCraft/prefs.json.
'use strict';
const fs = require('fs'), os = require('os'), path = require('path'), net = require('net'), model = require('./model.js');
const option = name => { const i = process.argv.indexOf(name); return i > 0 ? process.argv[i + 1] : null; };
const port = Number(option('--control') || 9877), file = path.resolve(option('--project')), log = option('--log');
const data = model.load(file), session = model.open(data, { gpu: false }), windows = [];
const prefsFile = path.join(process.env.XDG_CONFIG_HOME || path.join(os.homedir(), '.config'), 'EffectCraft', 'prefs.json');
const prefs = fs.existsSync(prefsFile) ? JSON.parse(fs.readFileSync(prefsFile, 'utf8')) : {};
const savePrefs = () => { fs.mkdirSync(path.dirname(prefsFile), { recursive: true }); fs.writeFileSync(prefsFile, JSON.stringify(prefs, null, 1)); };
prefs.recentProjects = [file, ...(prefs.recentProjects || []).filter(p => p !== file)];
prefs.scriptSettings = prefs.scriptSettings || {};
savePrefs();

const windowById = id => { const w = windows.find(x => x.id === 'scriptui.' + id); if (!w) throw new Error('No such window: ' + id); return w; };
const commands = {
  'project.summary': () => ({ activeComp: data.activeComp == null ? null : data.activeComp, selectedLayers: data.selectedLayers || [] }),
  'effect.list': () => model.effects.map(e => ({ id: e.id, name: e.name, category: e.category, params: e.params.map(p => ({ id: p.id, type: p.type })) })),
  'script.settings.get': p => { const section = prefs.scriptSettings[p.section] || {}; return { have: p.key in section, value: section[p.key] }; },
  'script.settings.save': p => { (prefs.scriptSettings[p.section] = prefs.scriptSettings[p.section] || {})[p.key] = p.value; savePrefs(); return {}; },
  'script.run': p => { const r = session.script(p.code, p.name); if (r.ok) model.save(data, file); return r; },
  'render.saveCurrentPreview': p => {
    const c = data.items.find(i => i.id === p.comp);
    if (!c) throw new Error('No composition ' + p.comp);
    model.ffmpeg(['-f', 'lavfi', '-i', `testsrc2=s=${c.width}x${c.height}`, '-frames:v', '1', p.path]);
    return { path: p.path };
  },
  'window.scriptPanel': p => { const n = windows.length + 1; windows.push({ id: 'scriptui.' + n, rect: [40 * n, 40 * n, 320, 480], label: p.name, widgets: {} }); return { window: n }; },
  'scriptui.set': p => { windowById(p.window).widgets[p.widget] = p.value; return {}; }
};
const methods = {
  'engine.execute': p => { if (!commands[p.command]) throw new Error('Unknown command: ' + p.command); return commands[p.command](p.params || {}); },
  'ui.elements': p => windows.filter(w => w.id.startsWith(p.prefix || '')).map(w => ({ id: w.id, rect: w.rect, label: w.label }))
};

net.createServer(socket => {
  let buffer = '';
  socket.on('error', () => {});
  socket.on('data', chunk => {
    buffer += chunk;
    let end;
    while ((end = buffer.indexOf('\n')) >= 0) {
      const line = buffer.slice(0, end); buffer = buffer.slice(end + 1);
      let request = {}, reply;
      try {
        request = JSON.parse(line);
        if (!methods[request.method]) throw new Error('Unknown method: ' + request.method);
        reply = { id: request.id, ok: true, result: methods[request.method](request.params || {}) };
      } catch (e) { reply = { id: request.id, ok: false, error: String(e.message) }; }
      if (log) fs.appendFileSync(log, JSON.stringify({ request, ok: reply.ok }) + '\n');
      socket.write(JSON.stringify(reply) + '\n');
    }
  });
}).listen(port, '127.0.0.1', () => console.log('EffectCraft stand-in: control port ' + port + ', project ' + file));
