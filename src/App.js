// Main page: account, music catalogue, player, films and update check.
(() => {
  const E = window.Escritorio, $ = id => document.getElementById(id);
  const audio = $('audio'), video = $('video'), all = s => document.querySelectorAll(s);
  const SECTIONS = { musica: 'Música', 'infantil-audio': 'Infantil · audio', 'infantil-video': 'Infantil · video' };
  const MODES = ['En orden', 'Repetir la cola', 'Repetir la canción', 'Aleatorio', 'DJ'];
  const tracks = {}, progress = {};
  let state = {}, favs = {}, lists = {}, q = { ids: [], index: -1, mode: 0, volume: 80, muted: false };
  let current = null, resume = 0, played = {}, back = [], signed = false, catalogReady;

  const el = (tag, text, cls) => {
    const n = document.createElement(tag);
    if (text != null) n.textContent = text;
    if (cls) n.className = cls;
    return n;
  };
  const button = (text, fn) => {
    const b = el('button', text);
    b.type = 'button';
    b.addEventListener('click', fn);
    return b;
  };
  const say = text => { $('mensaje').textContent = text || 'No se pudo completar la operación.'; $('mensaje').hidden = false; };
  const fail = e => say(typeof e === 'string' ? e : e && e.message);
  const api = (route, method, body) => E.call('api', { route, method: method || 'GET', body: body || null });
  const date = ms => new Date(ms).toLocaleDateString('es-CO');
  const noop = () => {};
  const click = (id, fn) => $(id).addEventListener('click', fn);
  const reload = () => E.call('state').then(setState);

  // Tabs and account forms.
  const show = tab => {
    all('.tab').forEach(s => { s.hidden = s.id !== 'tab-' + tab; });
    all('[data-tab]').forEach(b => b.classList.toggle('activa', b.dataset.tab === tab));
  };
  all('[data-tab]').forEach(b => b.addEventListener('click', () => show(b.dataset.tab)));
  const showForm = form => ['entrar', 'registro', 'recuperar'].forEach(f => { $(f).hidden = f !== form; });
  all('[data-form]').forEach(b => b.addEventListener('click', () => showForm(b.dataset.form)));
  const form = (id, fn) => $(id).addEventListener('submit', e => { e.preventDefault(); fn(e.target.elements).catch(fail); });
  form('entrar', f => E.call('login', { email: f.email.value, password: f.clave.value }).then(setState));
  form('registro', f => E.call('register', { name: f.nombre.value, email: f.email.value, password: f.clave.value }).then(setState));
  form('recuperar', f => E.call('recover', { email: f.email.value }).then(r => say(r.message || 'Revisa tu correo.')));
  click('salir', () => E.call('logout').then(() => {
    stop();
    q = { ids: [], index: -1, mode: q.mode, volume: q.volume, muted: q.muted };
    return reload();
  }).catch(fail));
  click('mensaje', () => { $('mensaje').hidden = true; });

  const license = on => { $('licencia').textContent = on ? 'Plan de Música activo' : 'Sin plan de Música activo'; };
  function setState(s) {
    state = s || {};
    $('nombre').textContent = state.name || '';
    $('correo').textContent = state.email || '';
    license(state.licensed);
    $('vence').textContent = state.expires > 0 ? 'Vence el ' + date(state.expires) : 'Sin fecha de vencimiento';
    $('acceso').hidden = !!state.signedIn;
    $('principal').hidden = $('pestanas').hidden = $('reproductor').hidden = !state.signedIn;
    marks();
    rentals();
    // A change of account empties the account forms and leaves the sign-in form showing.
    if (!!state.signedIn !== signed) { all('.acceso form').forEach(f => f.reset()); showForm('entrar'); }
    if (state.signedIn && !signed) {
      show('musica');
      catalogReady.then(start);
    }
    signed = !!state.signedIn;
  }
  // Fresh account data after a payment: history and music status, then the local state.
  const refresh = () => api('historial').then(() => api('musica/estado').catch(noop)).then(reload);

  function start() {
    const p = state.player;
    if (p && p.ids && p.ids.length && p.index >= 0 && !current) {
      q = { ids: p.ids, index: p.index, mode: p.mode || 0, volume: p.volume, muted: !!p.muted };
      resume = p.position || 0;
    }
    settings();
    title();
    api('musica/favoritos').then(r => setFavs(r.ids)).catch(fail);
    api('musica/listas').then(r => setLists(r.lists)).catch(fail);
    document.dispatchEvent(new Event('principal'));
  }

  // Catalogue items, shared with Descubrir.js through App.item.
  function item(t) {
    const li = el('li'), f = button('', () => favorite(t.id));
    li.append(el('span', t.title + (t.artist ? ' · ' + t.artist : ''), 'nombre'), button('Reproducir', () => play(t.id)));
    if (t.kind === 'audio') {
      const d = button('', () => download(t.id));
      d.dataset.dl = t.id;
      li.append(d);
      mark(d);
    }
    f.dataset.fav = t.id;
    li.append(f, button('+ Lista', () => addToList(t.id)));
    mark(f);
    return li;
  }
  function mark(b) {
    const id = b.dataset.dl || b.dataset.fav;
    if (b.dataset.fav) b.textContent = favs[id] ? '★ Favorita' : '☆ Favorita';
    else if (progress[id] != null) b.textContent = 'Descargando ' + progress[id] + '%';
    else b.textContent = (state.downloads || []).includes(id) ? 'Quitar descarga' : 'Descargar';
  }
  const marks = () => all('[data-dl],[data-fav]').forEach(mark);
  function catalog(r) {
    const box = $('catalogo'), list = r.tracks || [];
    box.textContent = '';
    list.forEach(t => { tracks[t.id] = t; });
    Object.keys(SECTIONS).forEach(s => {
      const ul = el('ul');
      list.filter(t => t.section === s).forEach(t => ul.append(item(t)));
      box.append(el('h3', SECTIONS[s]), ul);
    });
  }
  function download(id) {
    if (progress[id] != null) return;
    if ((state.downloads || []).includes(id)) return E.call('removeDownload', { id }).then(reload).catch(fail);
    progress[id] = 0;
    marks();
    E.call('download', { id }).catch(fail).then(() => { delete progress[id]; return reload(); }).catch(fail);
  }
  E.on('downloadProgress', m => { progress[m.id] = m.percent; marks(); });
  E.on('downloaded', m => { delete progress[m.id]; reload().catch(fail); });
  const setFavs = ids => { favs = {}; (ids || []).forEach(id => { favs[id] = true; }); marks(); };
  const favorite = id => api('musica/favoritos', 'POST', { id, favorite: !favs[id] }).then(r => setFavs(r.ids)).catch(fail);
  const setLists = ls => { lists = {}; (ls || []).forEach(l => { lists[l.name] = l.ids || []; }); };
  function addToList(id) {
    const name = $('lista').value.trim() || 'Mi lista';
    const ids = (lists[name] || []).filter(x => x !== id).concat(id);
    api('musica/listas', 'POST', { name, ids }).then(r => { setLists(r.lists); say('Agregada a la lista «' + name + '».'); }).catch(fail);
  }

  // Player: the queue is the played item's section and kind.
  const media = () => current && current.kind === 'video' ? video : audio;
  function stop() {
    [audio, video].forEach(m => { m.pause(); m.removeAttribute('src'); m.load(); });
    video.querySelectorAll('track').forEach(t => t.remove());
    video.hidden = true;
    current = null;
  }
  function play(id) {
    const t = tracks[id];
    if (!t) return;
    q.ids = Object.keys(tracks).filter(k => tracks[k].section === t.section && tracks[k].kind === t.kind);
    played = {};
    back = [];
    load(q.ids.indexOf(id), 0);
  }
  function load(index, at) {
    const id = q.ids[index];
    if (!id) return;
    E.call('play', { id }).then(r => {
      stop();
      q.index = index;
      current = { id, kind: r.kind };
      const m = media();
      video.hidden = r.kind !== 'video';
      m.src = r.url;
      if (at) m.addEventListener('loadedmetadata', () => { m.currentTime = at; }, { once: true });
      title();
      begin(m, id);
      save();
    }).catch(fail);
  }
  // A track starts: play it and report it as listened.
  function begin(m, id) {
    played[id] = true;
    m.play().then(() => api('musica/escuchado', 'POST', { id })).catch(e => { if (typeof e === 'string') fail(e); });
  }
  function pick() {
    const n = q.ids.length, i = q.index, free = [];
    if (!n) return -1;
    if (q.mode < 3) return i + 1 < n ? i + 1 : q.mode ? 0 : -1;
    // 3 plays each item once in random order; 4 (DJ) never ends and never repeats the current item.
    for (let k = 0; k < n; k++) if (k !== i && (q.mode === 4 || !played[q.ids[k]])) free.push(k);
    return free.length ? free[Math.floor(Math.random() * free.length)] : -1;
  }
  function next(auto) {
    if (auto && q.mode === 2 && current) {
      media().currentTime = 0;
      return begin(media(), current.id);
    }
    const i = pick();
    if (i < 0) return save();
    back.push(q.index);
    load(i, 0);
  }
  function previous() {
    const m = media();
    if (current && m.currentTime > 3) { m.currentTime = 0; return; }
    let i = q.mode > 2 ? back.pop() : q.index - 1;
    if (i < 0 && q.mode === 1) i = q.ids.length - 1;
    if (i >= 0) load(i, 0);
  }
  function toggle() {
    if (!current) return q.index >= 0 && load(q.index, resume);
    const m = media();
    if (m.paused) m.play().catch(noop);
    else m.pause();
  }
  function save() {
    if (!state.signedIn || q.index < 0) return;
    const position = current && !current.film ? Math.floor(media().currentTime || 0) : resume;
    E.call('playerState', { ids: q.ids, index: q.index, position, mode: q.mode, volume: q.volume, muted: q.muted }).catch(fail);
  }
  function settings() {
    audio.volume = video.volume = q.volume / 100;
    audio.muted = video.muted = q.muted;
    $('volumen').value = q.volume;
    $('modo').textContent = 'Modo: ' + MODES[q.mode];
    $('silencio').textContent = q.muted ? 'Activar sonido' : 'Silenciar';
  }
  function title() {
    const t = current && current.film ? current : tracks[q.ids[q.index]];
    $('titulo').textContent = t ? t.title + (t.artist ? ' · ' + t.artist : '') : 'Nada en reproducción';
  }
  function cycle() {
    q.mode = (q.mode + 1) % 5;
    if (q.mode === 3) played = {};
    settings();
    save();
  }
  [audio, video].forEach(m => {
    m.addEventListener('ended', () => { if (current && !current.film) next(true); });
    m.addEventListener('play', () => { $('pausa').textContent = 'Pausa'; });
    m.addEventListener('pause', () => {
      $('pausa').textContent = 'Reproducir';
      if (current && !current.film && !m.ended) save();
    });
  });
  const controls = { toggle, pause: () => media().pause(), next: () => next(false), previous, mode: cycle };
  click('anterior', previous);
  click('pausa', toggle);
  click('siguiente', controls.next);
  click('modo', cycle);
  click('silencio', () => { q.muted = !q.muted; settings(); save(); });
  $('volumen').addEventListener('input', () => { q.volume = +$('volumen').value; settings(); });
  $('volumen').addEventListener('change', save);
  E.on('control', m => controls[m.action] && controls[m.action]());
  E.on('playbackError', m => say(m.message));
  E.on('license', m => license(m.licensed));
  E.on('revoked', m => { stop(); setState({ signedIn: false }); say(m.message); });

  // Films: the list to rent and the current rentals to watch.
  function movies(list) {
    $('peliculas').textContent = '';
    (Array.isArray(list) ? list : []).forEach(f => {
      const li = el('li');
      li.append(el('span', f.title + ' (' + f.year + ')', 'nombre'), button('Alquilar', () => window.Compras.rent(f.code)));
      $('peliculas').append(li);
    });
  }
  function rentals() {
    const ul = $('alquileres');
    ul.textContent = '';
    ((state.history || {}).rentals || []).filter(r => r.until > Date.now()).forEach(r => {
      const li = el('li');
      li.append(el('span', r.title + ' · hasta el ' + date(r.until), 'nombre'), button('Ver', () => watch(r.code)));
      ul.append(li);
    });
    if (!ul.children.length) ul.append(el('li', 'No tienes alquileres vigentes.'));
  }
  // Film: its first file in the video element, then its first subtitle if there is one.
  function watch(code) {
    E.call('movie', { code }).then(m => {
      const f = (m.files || [])[0];
      if (!f) throw 'Película no disponible.';
      return E.call('movieFile', { path: f.path, prepare: f.prepare }).then(r => {
        stop();
        current = { kind: 'video', film: true, title: m.title };
        video.hidden = false;
        video.src = r.url;
        title();
        video.play().catch(noop);
        return f.tracks ? E.call('tracks', { path: f.tracks }) : {};
      }).then(t => {
        const s = (t.subtitles || [])[0];
        return s && E.call('subtitle', { path: s.path, prepare: s.prepare }).then(r => {
          const tr = el('track');
          Object.assign(tr, { kind: 'subtitles', label: s.label || 'Subtítulos', srclang: 'es', src: r.url, default: true });
          video.append(tr);
        });
      });
    }).catch(fail);
  }

  // Update check.
  click('buscar', () => E.call('update', { install: false }).then(r => {
    $('version').textContent = r.available ? 'Hay una actualización disponible' : 'VelleLor está actualizado';
    $('instalar').hidden = !r.available;
  }).catch(fail));
  click('instalar', () => E.call('update', { install: true }).then(r => {
    if (r.cancelled) say('Actualización cancelada.');
    else if (r.available === false) say('VelleLor está actualizado');
  }).catch(fail));

  window.App = { el, item, play, tracks, say, fail, api, button, show, refresh };

  E.ready.then(r => {
    $('diseno').hidden = !r.preview;
    catalogReady = E.call('catalog').then(catalog).catch(fail);
    E.call('movies').then(movies).catch(fail);
    setState(r.state);
  }).catch(fail);
})();
