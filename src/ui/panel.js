// Trang panel của launcher: nói chuyện với MainForm qua window.chrome.webview.
// Gửi {id, cmd, args} (chuỗi JSON); trả lời mang lại id, sự kiện mang "event".
(function () {
  'use strict';
  var wv = window.chrome.webview;
  var seq = 0, waiting = {}, info = {}, saved = {}, sid = '', updTimer = 0;
  var $ = function (id) { return document.getElementById(id); };

  function send(cmd, args) {
    return new Promise(function (resolve) {
      var id = ++seq;
      waiting[id] = resolve;
      wv.postMessage(JSON.stringify({ id: id, cmd: cmd, args: args || {} }));
    });
  }
  function api(path, method, body) { return send('api', { path: path, method: method || 'GET', body: body }); }
  function ui(action, more) {
    var a = more || {};
    a.action = action;
    return send('ui', a);
  }

  wv.addEventListener('message', function (e) {
    var m = JSON.parse(e.data);
    if (m.event) { onEvent(m); return; }
    var done = waiting[m.id];
    delete waiting[m.id];
    if (done) done(m);
  });

  function onEvent(m) {
    if (m.event === 'mode') document.body.className = m.mode === 'game' ? 'game' : 'full';
    else if (m.event === 'toast') toast(m.msg, m.bad);
    else if (m.event === 'gamecrash') { document.body.className = 'full'; toast('Game đã dừng đột ngột, bạn đã về sảnh.', true); }
    else if (m.event === 'restartfail') toast('Không khởi động lại được: ' + m.msg, true);
  }

  function toast(text, bad) {
    var t = $('toast');
    t.textContent = text;
    t.className = bad ? 'bad' : '';
    t.hidden = false;
    clearTimeout(toast.timer);
    toast.timer = setTimeout(function () { t.hidden = true; }, 4000);
  }
  function say(el, r, okText) {
    el.textContent = r.ok ? (r.warn || okText || '') : (r.msg || 'Lỗi.');
    el.className = r.ok && !r.warn ? 'msg ok' : 'msg';
  }
  function list(el, items, fill) {
    el.textContent = '';
    (items || []).forEach(function (it) {
      var li = document.createElement('li');
      fill(li, it);
      el.appendChild(li);
    });
  }
  function button(text, onclick) {
    var b = document.createElement('button');
    b.type = 'button';
    b.textContent = text;
    b.onclick = onclick;
    return b;
  }
  function field(form, name) { var f = form.elements[name]; return f.type === 'checkbox' ? f.checked : f.value; }

  // ----- đăng nhập / đăng ký -----
  function showLogin() {
    $('lobby').hidden = true;
    $('login').hidden = false;
    var f = $('loginForm');
    f.elements.user.value = saved.user || '';
    f.elements.pass.value = '';
    f.elements.remember.checked = !!saved.remember;
    f.elements.auto.checked = !!saved.auto;
  }
  $('loginForm').onsubmit = function (e) {
    e.preventDefault();
    var f = this;
    send('login', { user: field(f, 'user'), pass: field(f, 'pass'), remember: field(f, 'remember'), auto: field(f, 'auto'), sid: sid })
      .then(function (r) { say(f.querySelector('.msg'), r); if (r.ok) showLobby(r.user.username, r.warn); });
  };
  $('registerForm').onsubmit = function (e) {
    e.preventDefault();
    var f = this;
    send('register', { user: field(f, 'user'), pass: field(f, 'pass'), email: field(f, 'email') })
      .then(function (r) { say(f.querySelector('.msg'), r); if (r.ok) showLobby(r.user.username, r.warn); });
  };

  // ----- sảnh -----
  function showLobby(user, warn) {
    $('login').hidden = true;
    $('lobby').hidden = false;
    $('userName').textContent = user;
    $('forget').checked = false;
    send('boot').then(function (b) { saved = b.saved || {}; }); // what the launcher now keeps, for the form after a logout
    if (warn) toast(warn, true);
    api('/api/servers').then(function (r) {
      list($('servers'), r.servers, function (li, s) {
        var id = 'sv' + s.sid, states = { online: 'đang mở', maint: 'bảo trì', offline: 'đóng' };
        li.className = s.state;
        li.innerHTML = '<label><input type="radio" name="sid"> <span></span></label>';
        var radio = li.querySelector('input');
        radio.value = s.sid;
        radio.id = id;
        radio.checked = String(s.sid) === String(sid);
        li.querySelector('span').textContent = s.name + ' (' + (states[s.state] || s.state) + ')';
      });
      if (!r.ok) $('enterMsg').textContent = r.msg;
    });
    api('/api/news').then(function (r) {
      list($('news'), r.news, function (li, n) {
        var a = document.createElement('a');
        a.href = '#';
        a.textContent = n.title + (n.date ? ' — ' + n.date : '');
        a.onclick = function (e) { e.preventDefault(); ui('extern', { url: n.url }); };
        li.appendChild(a);
        li.appendChild(button('Sao chép', function () { ui('copy', { text: n.url }); toast('Đã sao chép liên kết.'); }));
      });
    });
    api('/api/top').then(function (r) {
      list($('top'), r.top, function (li, c) { li.textContent = c.name + ' — S' + c.sid + ', cấp ' + c.level; });
    });
    api('/api/characters').then(function (r) {
      list($('characters'), r.characters, function (li, c) { li.textContent = c.name + ' — S' + c.sid + ', cấp ' + c.level; });
    });
    api('/api/me').then(function (r) {
      if (r.ok) $('me').textContent = r.user.username + (r.user.email ? ' · ' + r.user.email : '') + (r.user.created ? ' · tạo ngày ' + r.user.created : '');
    });
    checkUpdate();
  }
  $('enter').onclick = function () {
    var pick = document.querySelector('#servers input:checked');
    if (!pick) { $('enterMsg').textContent = 'Hãy chọn máy chủ.'; return; }
    sid = pick.value;
    send('enter', { sid: sid }).then(function (r) { say($('enterMsg'), r); });
  };
  $('logout').onclick = function () {
    send('logout', { forget: $('forget').checked }).then(function () {
      if ($('forget').checked) saved = {};
      showLogin();
    });
  };
  $('leave').onclick = function () { send('leave'); };
  $('passForm').onsubmit = function (e) {
    e.preventDefault();
    var f = this;
    api('/api/changepass', 'POST', { old: field(f, 'old'), 'new': field(f, 'new') })
      .then(function (r) { say(f.querySelector('.msg'), r, 'Đã đổi mật khẩu.'); if (r.ok) f.reset(); });
  };

  // ----- báo lỗi -----
  $('reportToggle').onclick = function () { $('reportForm').hidden = !$('reportForm').hidden; };
  $('reportForm').onsubmit = function (e) {
    e.preventDefault();
    var f = this;
    send('report', { desc: field(f, 'desc'), attach: field(f, 'attach'), sid: sid })
      .then(function (r) { say(f.querySelector('.msg'), r, 'Đã gửi báo lỗi.'); if (r.ok) f.elements.desc.value = ''; });
  };

  // ----- cập nhật -----
  function checkUpdate() {
    api('/api/launcher').then(function (r) {
      if (!r.ok || !r.version || r.version === info.version) return;
      $('update').hidden = false;
      $('updVersion').textContent = r.version;
      $('updStart').onclick = function () {
        send('update', { version: r.version, url: r.url, sha256: r.sha256, size: r.size, sig: r.sig }).then(function (u) {
          if (!u.ok) { say($('updMsg'), u); return; }
          clearInterval(updTimer);
          updTimer = setInterval(updateStatus, 1000);
        });
      };
    });
  }
  function updateStatus() {
    send('update_status').then(function (s) {
      var names = { idle: 'chờ', download: 'đang tải', verify: 'đang kiểm tra', ready: 'sẵn sàng', error: 'lỗi' };
      $('updMsg').textContent = (names[s.state] || s.state) + ' ' + s.got + '/' + s.total + ' byte' + (s.msg ? ': ' + s.msg : '');
      $('updMsg').className = s.state === 'error' ? 'msg' : 'msg ok';
      $('updRestart').hidden = s.state !== 'ready';
      if (s.state === 'ready' || s.state === 'error') clearInterval(updTimer);
    });
  }

  // ----- bộ đệm tài nguyên -----
  function resStatus() {
    send('res').then(function (r) { $('res').textContent = r.state + ' ' + r.haveFiles + '/' + r.needFiles + ' tệp'; });
  }

  // ----- nút và phím -----
  Array.prototype.forEach.call(document.querySelectorAll('[data-ui]'), function (b) {
    b.addEventListener('click', function () { ui(b.getAttribute('data-ui')); });
  });
  // F2, F5, F11, Esc là phím của launcher (MainForm.ProcessCmdKey); trang không tự xử lý.
  document.addEventListener('keydown', function (e) {
    if (e.key === 'F2' || e.key === 'F5' || e.key === 'F11' || e.key === 'Escape') e.preventDefault();
  });

  // ----- khởi động -----
  send('boot').then(function (b) {
    info = b;
    saved = b.saved || {};
    sid = (b.session && b.session.sid) || saved.sid || '';
    $('version').textContent = b.version;
    ui('theme', { bg: '#16261c', line: '#2e4a36', accent: '#3fbf6a', metal: 'gold' });
    resStatus();
    setInterval(resStatus, 3000);
    document.body.className = b.session && b.session.mode === 'game' ? 'game' : 'full';
    if (b.session && b.session.user) { showLobby(b.session.user); return; }
    showLogin();
    if (saved.auto && saved.remember) {
      send('autologin', { remember: true, auto: true, sid: saved.sid }).then(function (r) {
        if (r.ok) showLobby(r.user.username);
        else { say($('loginForm').querySelector('.msg'), r); if (r.code === 'bad_login') saved.remember = saved.auto = false; showLogin(); }
      });
    }
  });
})();
