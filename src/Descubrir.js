// Discover tab: highlights, recently listened and recommendations, as playable catalogue items.
(() => {
  const E = window.Escritorio, A = window.App;

  function fill(id, items) {
    const ul = document.getElementById(id);
    ul.textContent = '';
    items.forEach(t => {
      if (t.id) return ul.append(A.item(t));
      const li = A.el('li');
      li.append(A.el('strong', t.title || ''), A.el('p', t.text || ''));
      ul.append(li);
    });
    if (!items.length) ul.append(A.el('li', 'Nada por ahora.'));
  }
  const known = r => ((r && r.ids) || []).map(id => A.tracks[id]).filter(Boolean).slice(0, 20);
  function load() {
    E.call('highlights').then(r => fill('novedades', r.items || [])).catch(A.fail);
    A.api('musica/recientes').then(r => fill('recientes', known(r))).catch(A.fail);
    ['musica', 'infantil'].forEach(m => {
      A.api('musica/recomendaciones?modulo=' + m).then(r => fill('rec-' + m, known(r))).catch(A.fail);
    });
  }
  document.addEventListener('principal', load);
  document.querySelector('[data-tab=descubrir]').addEventListener('click', load);
})();
