// Purchases: rates, plan and rental orders, online or transfer payment, and verification.
(() => {
  const E = window.Escritorio, A = window.App, $ = id => document.getElementById(id);
  const money = n => '$' + Number(n || 0).toLocaleString('es-CO');
  const click = (id, fn) => $(id).addEventListener('click', () => fn().catch(A.fail));
  let pay = null;

  const rates = () => A.api('compras/tarifas').then(r => {
    $('planes').textContent = '';
    (r.plans || []).forEach(p => {
      const li = A.el('li');
      li.append(A.el('span', p.title + ' · ' + p.days + ' días · ' + money(p.price), 'nombre'), A.button('Comprar', () => order('musica/pedido', { plan: p.id })));
      $('planes').append(li);
    });
    $('alquiler').textContent = r.rental ? 'Alquiler de película: ' + r.rental.days + ' días por ' + money(r.rental.price) + '. Elige la película en Películas.' : '';
  }).catch(A.fail);

  // An order, then its payment: reference, amount, checkout link and WhatsApp link.
  const order = (route, body) => A.api(route, 'POST', body).then(r => A.api('compras/crear', 'POST', { order: r.order })).then(c => {
    pay = c;
    $('referencia').textContent = 'Referencia ' + c.reference + ' · Valor ' + money(c.amount);
    $('comprobante').hidden = $('enviar').hidden = true;
    $('pago').hidden = false;
    A.show('compras');
  }).catch(A.fail);

  click('en-linea', () => E.call('external', { url: pay.checkout }));
  click('transferencia', () => E.call('receipt').then(r => {
    if (r.cancelled) return;
    $('comprobante').src = r.dataUrl;
    $('comprobante').alt = r.name || '';
    $('comprobante').hidden = $('enviar').hidden = false;
  }));
  click('enviar', () => E.call('shareReceipt', { url: pay.whatsapp }));
  click('pague', () => A.api('compras/verificar', 'POST', { reference: pay.reference }).then(r => {
    if (r.state !== 'aprobado') return A.say('El pago aún está pendiente. Vuelve a intentarlo en unos minutos.');
    $('pago').hidden = true;
    return A.refresh().then(() => { A.say('Pago aprobado.'); A.show('cuenta'); });
  }));

  window.Compras = { rent: code => order('pedido', { codes: [code] }) };
  document.addEventListener('principal', rates);
})();
