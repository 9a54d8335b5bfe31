// The three widgets (notes, audio, launcher) on one page, chosen by ?kind=.
export const kind = new URLSearchParams(location.search).get('kind');
export const send = (action, data = {}) => window.evvezoNative?.send(action, data);
const $ = id => document.getElementById(id);
const listen = handler => window.chrome?.webview?.addEventListener('message', ({ data }) => handler(data));

export const notes = {
  start() {
    const saved = JSON.parse(localStorage.getItem('note') || '{}');
    $('title').value = saved.title || '';
    $('text').value = saved.text || '';
    const keep = () => localStorage.setItem('note', JSON.stringify({ title: $('title').value, text: $('text').value }));
    $('title').oninput = $('text').oninput = keep;
    addEventListener('beforeunload', keep);
    $('export').onclick = () => send('saveText', {
      requestId: crypto.randomUUID(), text: $('text').value, fileName: ($('title').value || 'Notiz') + '.txt'
    });
    listen(data => {
      if (data.type === 'widget-command' && data.command === 'flush') keep();
      if (data.type === 'widget-command' && data.command === 'newNote') { keep(); $('title').value = $('text').value = ''; keep(); $('text').focus(); }
      if (data.type === 'save-text-result')
        $('notes-message').textContent = data.ok ? 'Gespeichert: ' + data.fileName : data.canceled ? '' : data.error;
    });
  }
};

// Ambient sound: filtered noise from the Web Audio API.
let player = null;
export const audio = {
  start() {
    $('play').onclick = () => player ? audio.stop() : audio.play();
    listen(data => { if (data.type === 'widget-command' && (data.command === 'pause' || data.command === 'flush')) audio.stop(); });
  },
  play() {
    const context = new AudioContext(), buffer = context.createBuffer(1, context.sampleRate * 2, context.sampleRate);
    const samples = buffer.getChannelData(0);
    for (let i = 0; i < samples.length; i++) samples[i] = (Math.random() * 2 - 1) * 0.2;
    const source = context.createBufferSource(), filter = context.createBiquadFilter();
    source.buffer = buffer; source.loop = true; filter.type = 'lowpass'; filter.frequency.value = 600;
    source.connect(filter).connect(context.destination);
    source.start();
    player = context;
    $('play').textContent = 'Pause'; $('audio-message').textContent = 'Spielt';
  },
  stop() {
    player?.close();
    player = null;
    $('play').textContent = 'Abspielen'; $('audio-message').textContent = 'Pausiert';
  }
};

export const launcher = {
  start() {
    $('pick').onclick = () => send('launcherPick');
    // Dropped files travel as additional objects beside the message.
    addEventListener('dragover', event => event.preventDefault());
    addEventListener('drop', event => {
      event.preventDefault();
      window.chrome?.webview?.postMessageWithAdditionalObjects({ type: 'native', action: 'launcherDrop' }, event.dataTransfer.files);
    });
    listen(data => {
      if (data.type !== 'launcher-state') return;
      $('launcher-message').textContent = data.error || data.info || '';
      $('entries').replaceChildren(...data.entries.map(entry => {
        const item = document.createElement('li'), open = document.createElement('button');
        item.className = entry.unavailable ? 'unavailable' : '';
        open.innerHTML = `<img alt=""> `;
        open.querySelector('img').src = entry.icon;
        open.append(entry.name);
        open.onclick = () => send('launcherOpen', { id: entry.id });
        const rename = document.createElement('button'), remove = document.createElement('button');
        rename.textContent = 'Umbenennen';
        rename.onclick = () => { const name = prompt('Neuer Name', entry.name); if (name) send('launcherRename', { id: entry.id, name }); };
        remove.textContent = 'Entfernen';
        remove.onclick = () => send('launcherRemove', { id: entry.id });
        item.append(open, rename, remove);
        return item;
      }));
    });
  }
};

// Asked before an update: notes are saved, and playing audio holds the update back.
export async function prepareForUpdate() {
  if (kind === 'notes') dispatchEvent(new Event('beforeunload'));
  return { ok: true, playing: player !== null };
}
