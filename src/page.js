// Save Backups: the save manager drawn over the game's web UI. Plain script, installed as is.
(function () {
  'use strict';
  function say() {
    console.log('slmod|savebackups|' + [].map.call(arguments, function (a) {
      return encodeURIComponent(a === true ? 1 : a === false ? 0 : String(a));
    }).join('|'));
  }
  // Run again in the same document: keep the first copy; say ready only while nothing is open,
  // because ready tells the mod that whatever it had open is gone.
  if (window.__slsavebackups) { var old = document.getElementById('sb-root'); if (!old || old.hidden) say('ready'); return; }

  var T = {
    title: ['Save Backups', '存档备份'], gamelist: ['Default Load screen', '默认读取画面'], newgame: ['New game', '新游戏'],
    backupnow: ['Back up now', '立即备份'], import: ['Import all', '全部导入'], importlist: ['Import list', '导入列表'],
    close: ['Close', '关闭'], load: ['Load', '读取'], backup: ['Back up', '备份'], rename: ['Rename', '改名'],
    duplicate: ['Duplicate', '复制'], del: ['Delete', '删除'], folder: ['Open folder', '打开文件夹'],
    exportrun: ['Export run', '导出存档'], detail: ['Details', '详情'], star: ['☆ Star', '☆ 星标'], unstar: ['★ Starred', '★ 已星标'],
    note: ['Note', '备注'], restore: ['Restore', '恢复'], pin: ['Pin', '固定'], unpin: ['Unpin', '取消固定'],
    copy: ['Copy as a new save', '复制为新存档'], export: ['Export', '导出'], remove: ['Remove', '移除'], bringback: ['Bring back', '找回'],
    forever: ['Delete for good', '永久删除'], putback: ['Put back', '放回'], empty: ['Empty trash', '清空回收站'],
    dismiss: ['Dismiss', '忽略'], playing: ['Playing now', '正在游玩'], dayLoop: ['Day {0} · Loop {1}', '第 {0} 天 · 第 {1} 轮'],
    played: ['Played {0}', '已游玩 {0}'], last: ['Last played {0}', '上次游玩 {0}'], hm: ['{0} h {1} min', '{0} 小时 {1} 分'],
    backups: ['Backups ({0})', '备份（{0}）'], none: ['No backups yet.', '还没有备份。'], noRuns: ['No saves.', '没有存档。'],
    deleted: ['Deleted saves ({0})', '已删除的存档（{0}）'], trash: ['Trash ({0})', '回收站（{0}）'], settings: ['Settings', '设置'],
    space: ['Backups and trash use {0} of {1}', '备份和回收站占用 {0} / {1}'], nolimit: ['no limit', '不限'],
    left: ['Deleted for good in {0} day(s)', '{0} 天后永久删除'], kept: ['Kept until you empty the trash', '保留到清空回收站'],
    thinned: ['thinned', '精简移除'], removed: ['removed', '手动移除'], binned: ['in the trash since {0}', '{0} 移入回收站'],
    old: ['made with game version {0}', '游戏版本 {0} 制作'], pinned: ['Pinned', '已固定'], finished: ['Finished', '已结束'],
    endless: ['Endless', '无尽'], working: ['Working…', '处理中…'], ok: ['OK', '确定'], cancel: ['Cancel', '取消'],
    behind: ['Older than its last backup (day {0}, loop {1}): Steam Cloud may have put back an older copy.', '比最近的备份（第 {0} 天，第 {1} 轮）更旧，可能是 Steam 云同步换回了旧存档。'],
    cRestore: ['Restore {0} to this backup? The save is backed up first.', '把「{0}」恢复到这个备份？会先备份当前存档。'],
    cDelete: ['Delete {0}? It is backed up first; its backups stay under Deleted saves.', '删除「{0}」？会先备份，它的备份留在「已删除的存档」中。'],
    cForever: ['Delete this backup for good? This cannot be undone.', '永久删除这个备份？此操作无法撤销。'],
    cRunForever: ['Delete every backup of {0} for good? This cannot be undone.', '永久删除「{0}」的所有备份？此操作无法撤销。'],
    cEmpty: ['Empty the trash? Everything in it is deleted for good.', '清空回收站？其中的一切都会被永久删除。'],
    newName: ['New name for {0}', '「{0}」的新名称'], emptyName: ['A name cannot be empty.', '名称不能为空。'],
    noteOn: ['Note on {0}', '「{0}」的备注'], noteHint: ['Leave it empty to clear the note.', '留空即可清除备注。'],
    exAll: ['Every backup', '所有备份'], exExtras: ['Extras (pictures, snapshots, photos)', '附加内容（图片、快照、照片）'],
    now: ['Now', '当前'], snaps: ['The game\'s snapshots', '游戏快照'],
    round: ['loop snapshot', '轮回快照'], daySnap: ['day snapshot', '每日快照'], photos: ['Ending photos', '结局照片'],
    life: ['Life', '生命'], satiety: ['Satiety', '饱食'], mood: ['Mood', '心情'], stamina: ['Stamina', '体力'],
    planning: ['Planning', '规划点'], survival: ['Survival', '生存点'], items: ['Items', '物品'],
    impOne: ['Import', '导入'], impFolder: ['Put .slsave files or saves in {0}', '把 .slsave 文件或存档放进 {0}'],
    noFiles: ['Nothing to import here.', '这里没有可导入的文件。'], unreadable: ['Cannot be read', '无法读取'],
    points: ['{0} backup(s)', '{0} 个备份'], loose: ['a save file', '存档文件'], key: ['Backup key: {0}', '备份键：{0}'],
    kinds: ['Morning|Quit|Before rebirth|Manual|Safety|Before expedition|Before wave|Ending|Imported|Timer', '早晨|退出|重生前|手动|安全|探索前|尸潮前|结局|导入|定时']
  };
  var S = { v: null, zh: false, det: null, imp: null, open: {}, typing: false, layers: [] }, acts = {}, root;
  function t(k) { var a = [].slice.call(arguments, 1); return T[k][S.zh ? 1 : 0].replace(/\{(\d)\}/g, function (m, i) { return a[i]; }); }
  function esc(s) { return String(s == null ? '' : s).replace(/[&<>"']/g, function (c) { return '&#' + c.charCodeAt(0) + ';'; }); }
  function x(scope, fn) { var l = acts[scope] || (acts[scope] = []); l.push(fn); return ' data-x="' + scope + ':' + (l.length - 1) + '"'; }
  function b(scope, label, fn, cls) { return '<button class="sb-b ' + (cls || '') + '"' + x(scope, fn) + '>' + esc(label) + '</button>'; }
  function bc(k, args, scope) { return b(scope || 'main', t(k), function () { cmd.apply(null, args); }); }
  function bsay(k, args) { return b('main', t(k), function () { say.apply(null, args); }); }
  function hd(k) { return '<div class="sb-t">' + esc(t(k)) + '</div>'; }
  function tag(k) { return '<span class="sb-tag">' + esc(t(k)) + '</span>'; }
  function note(n) { return n ? '<div class="sb-note">' + esc(n) + '</div>' : ''; }
  function kind(k) { var i = 'morning quit rebirth manual safety expedition wave ending imported timer'.split(' ').indexOf(k); return i < 0 ? k : t('kinds').split('|')[i]; }
  function size(n) { var u = ['B', 'KB', 'MB', 'GB'], i = 0; while (n >= 1024 && i < 3) { n /= 1024; i++; } return (i ? n.toFixed(1) : n) + ' ' + u[i]; }
  function dl(o) { return t('dayLoop', o.day, o.turn) + (o.clock ? ' · ' + o.clock : ''); }
  function dim(parts) { parts = parts.filter(function (p) { return p !== '' && p != null; }); return parts.length ? '<div class="sb-dim">' + parts.map(esc).join(' · ') + '</div>' : ''; }
  function shot(path) { return S.v.shots ? S.v.shots + path.map(encodeURIComponent).join('/') : ''; }
  function data(j) { unwait(); return typeof j === 'string' ? JSON.parse(j) : j; }
  // What waits for an answer: the page is held until open/show/detail/imports/done, or a while at most.
  function cmd() { say.apply(null, arguments); root.classList.add('sb-busy'); clearTimeout(S.wt); S.wt = setTimeout(unwait, 12000); }
  function unwait() { clearTimeout(S.wt); if (root) root.classList.remove('sb-busy'); }
  function isField(el) { return !!el && root.contains(el) && /^(INPUT|TEXTAREA)$/.test(el.tagName) && el.type !== 'checkbox'; }
  // The mod holds the game's keys while a field is typed in; said only on a change.
  function syncTyping() { var f = !root.hidden && isField(document.activeElement); if (f !== S.typing) { S.typing = f; say('typing', f); } }
  function unfocus() { if (isField(document.activeElement)) document.activeElement.blur(); }

  function build() {
    if (root) return;
    var st = document.createElement('style');
    st.id = 'sb-style';
    st.textContent = '#sb-root{position:fixed;inset:0;z-index:2147483000;background:#06080ad0;font:14px/1.4 system-ui,sans-serif;color:#e6e6e6}' +
      '#sb-root [hidden],#sb-root[hidden]{display:none}#sb-root input{background:#111;color:#eee;border:1px solid #4a5c5a}' +
      '.sb-panel,.sb-box{background:#1c2125;border:1px solid #4a5c5a;border-radius:6px}.sb-panel{position:absolute;inset:3vh 3vw;display:flex;flex-direction:column}' +
      '.sb-head{padding:6px 12px;border-bottom:1px solid #333;display:flex;flex-wrap:wrap;gap:4px 10px;align-items:center}.sb-head h2{margin:0;font-size:18px;flex:1}' +
      '.sb-body{flex:1;overflow:auto;padding:10px 12px}.sb-b{background:#2d393b;color:#eee;border:1px solid #4a5c5a;border-radius:4px;padding:2px 8px;margin:2px;font:inherit;font-size:13px}' +
      '.sb-b:hover{background:#3d4f51}.sb-red{border-color:#a55;color:#fbb}.sb-run{border:1px solid #333;border-radius:5px;padding:6px 8px;margin-bottom:8px}.sb-cur{border-color:#8fc7bf}' +
      '.sb-tag,.sb-wait{background:#8fc7bf;color:#111;border-radius:3px;padding:0 5px;margin-left:6px}.sb-dim,.sb-tag,.sb-chip,.sb-tb{font-size:12px}.sb-dim{color:#9aa5a5}' +
      '.sb-warn{background:#47381a;border:1px solid #a83;padding:4px 8px;margin:4px 0}.sb-bk{display:flex;gap:8px;align-items:center;border-top:1px solid #2a3034;padding:4px 0}' +
      '.sb-bk img{width:96px;height:54px;object-fit:cover;cursor:zoom-in}.sb-bi{flex:1}.sb-note{font-style:italic;color:#cdb}.sb-old{color:#eb8}' +
      '.sb-layer{position:absolute;inset:0;background:#0009;display:flex;align-items:center;justify-content:center}.sb-box{padding:12px 14px;max-width:92vw;max-height:90vh;overflow:auto;min-width:360px}' +
      '.sb-wide{width:88vw}.sb-box input[type=text]{width:100%;box-sizing:border-box;margin:6px 0}.sb-box label{display:block}.sb-err{color:#f99}.sb-t,#sb-root summary{font-weight:bold;margin:4px 0}' +
      '.sb-wait{display:none;position:absolute;top:8px;left:48%;z-index:99;padding:2px 12px}.sb-busy .sb-wait{display:block}.sb-busy .sb-panel,.sb-busy .sb-layer{pointer-events:none;opacity:.75}' +
      '.sb-nudge .sb-panel{animation:sb-n .5s 2}@keyframes sb-n{50%{box-shadow:0 0 0 5px #8fc7bf}}.sb-bar{display:inline-block;width:160px;height:7px;background:#333}' +
      '.sb-bar i{display:block;height:100%;background:#8fc7bf}.sb-set{display:grid;grid-template-columns:max-content 1fr;gap:3px 12px}.sb-chip{display:inline-block;background:#2a3134;padding:0 5px;margin:1px}' +
      '.sb-chip img{height:16px}.sb-tb td{padding:2px 8px;border-bottom:1px solid #2a3034;vertical-align:top}.sb-ph img{max-width:260px;margin:4px}.sb-big{max-width:88vw;max-height:84vh}';
    (document.head || document.documentElement).appendChild(st);
    root = document.createElement('div');
    root.id = 'sb-root';
    root.hidden = true;
    root.innerHTML = '<div class="sb-panel" id="sb-main"></div>' + ['det', 'imp', 'dlg'].map(function (l) { return '<div class="sb-layer" id="sb-' + l + '" hidden></div>'; }).join('') + '<div class="sb-wait"></div>';
    document.body.appendChild(root);
    root.addEventListener('click', function (e) {
      var el = e.target.closest('[data-x]'), p = el && el.getAttribute('data-x').split(':'), f = p && acts[p[0]] && acts[p[0]][+p[1]];
      if (f) f(el);
    });
    root.addEventListener('toggle', function (e) { var k = e.target.getAttribute && e.target.getAttribute('data-k'); if (k) S.open[k] = e.target.open; }, true);
    root.addEventListener('change', function (e) {
      var el = e.target, id = el.getAttribute('data-set');
      if (id == null) return;
      if (el.type === 'checkbox') say('set', id, el.checked ? 'true' : 'false');
      else if (el.type !== 'number' || el.value.trim() !== '') say('set', id, el.value.trim());
    });
    root.addEventListener('keydown', function (e) {
      if (!isField(e.target)) return;
      var inDlg = e.target.closest('#sb-dlg');
      if (e.key === 'Escape') { e.preventDefault(); if (inDlg) shut('sb-dlg'); else e.target.blur(); }
      else if (e.key === 'Enter' && inDlg && S.go) { e.preventDefault(); S.go(); }
    });
    root.addEventListener('focusin', function () { setTimeout(syncTyping, 0); });
    root.addEventListener('focusout', function () { setTimeout(syncTyping, 0); });
  }

  // Panels over the list; the last one opened is the one Escape closes.
  function layer(id, html) {
    var el = document.getElementById(id);
    el.innerHTML = html;
    el.hidden = false;
    S.layers = S.layers.filter(function (l) { return l !== id; }).concat(id);
    S.layers.forEach(function (l, i) { document.getElementById(l).style.zIndex = 10 + i; });
    return el;
  }
  function shut(id) {
    var el = document.getElementById(id);
    if (el.contains(document.activeElement)) document.activeElement.blur();
    el.hidden = true;
    el.innerHTML = '';
    S.layers = S.layers.filter(function (l) { return l !== id; });
    if (id === 'sb-dlg') S.go = null;
    syncTyping();
  }

  // A small dialog: a question, a text field, or check boxes. ok gets the trimmed text and the boxes.
  function ask(o, ok) {
    acts.dlg = [];
    var go = function () {
      var box = document.getElementById('sb-dlg'), inp = box.querySelector('input[type=text]'), v = inp ? inp.value.trim() : null;
      if (o.name && !v) { box.querySelector('.sb-err').textContent = t('emptyName'); inp.focus(); return; }
      var ch = [].map.call(box.querySelectorAll('input[type=checkbox]'), function (c) { return c.checked; });
      shut('sb-dlg');
      ok(v, ch);
    };
    var el = layer('sb-dlg', '<div class="sb-box"><div class="sb-t">' + esc(o.title) + '</div>' + dim([o.msg]) +
      (o.value != null ? '<input type="text" maxlength="200" value="' + esc(o.value) + '">' : '') +
      (o.checks || []).map(function (c) { return '<label><input type="checkbox"' + (c[1] ? ' checked' : '') + '> ' + esc(c[0]) + '</label>'; }).join('') +
      '<div class="sb-err"></div><div>' + b('dlg', t('ok'), go, o.danger ? 'sb-red' : '') + b('dlg', t('cancel'), function () { shut('sb-dlg'); }) + '</div></div>');
    S.go = go;
    var inp = el.querySelector('input[type=text]');
    if (inp) { inp.focus(); inp.select(); }
  }
  // What cannot be taken back asks first.
  function bq(label, msg, args, cls) { return b('main', label, function () { ask({ title: msg, danger: true }, function () { cmd.apply(null, args); }); }, cls); }
  // A note may be emptied, which clears it; an unchanged one says nothing.
  function bn(title, cur, fn) { cur = cur || ''; return b('main', t('note'), function () { ask({ title: t('noteOn', title), msg: t('noteHint'), value: cur }, function (v) { if (v !== cur) fn(v); }); }); }
  function picture(src) { layer('sb-dlg', '<div class="sb-box"' + x('dlg', function () { shut('sb-dlg'); }) + '><img class="sb-big" src="' + esc(src) + '"></div>'); }
  function img(path) { var s = path && shot(path); return s ? '<img loading="lazy" src="' + esc(s) + '"' + x('main', function () { picture(s.replace(/shot\.jpg$/, 'shot-large.jpg')); }) + '>' : ''; }
  function det(k, def, sum, body) { var o = k in S.open ? S.open[k] : def; return '<details data-k="' + esc(k) + '"' + (o ? ' open' : '') + '><summary>' + sum + '</summary>' + body + '</details>'; }

  function backup(r, k, deleted) {
    var s = r.stem, h = '<div class="sb-bk">' + img(k.shot && [s, k.id, 'shot.jpg']) + '<div class="sb-bi"><b>' + esc(kind(k.kind)) + '</b> ' +
      esc(k.at) + (k.pinned ? tag('pinned') : '') +
      dim([dl(k), k.dayText, size(k.bytes)]) + (k.oldVersion ? '<div class="sb-old">' + esc(t('old', k.version)) + '</div>' : '') +
      note(k.note) + '</div><div>';
    if (deleted) return h + bc('bringback', ['bringback', s, k.id]) + '</div></div>';
    return h + (r.inRun ? '' : bq(t('restore'), t('cRestore', r.name), ['restore', s, k.id])) +
      bc(k.pinned ? 'unpin' : 'pin', ['pin', s, k.id, !k.pinned]) +
      bn(k.at, k.note, function (v) { cmd('note', s, k.id, v); }) +
      bc('copy', ['copyasnew', s, k.id]) + bsay('export', ['export', s, k.id]) +
      bc('remove', ['remove', s, k.id]) + '</div></div>';
  }

  function run(r, i) {
    var v = S.v, s = r.stem, inRun = !!v.inRun, mine = !!r.inRun, bh = r.behind, h = '<div class="sb-run' + (mine ? ' sb-cur' : '') + '">' +
      bc(r.pinned ? 'unstar' : 'star', ['runpin', s, !r.pinned]) + ' <b>' + esc(r.name) + '</b>' +
      (mine ? tag('playing') : '') + (r.finished ? tag('finished') : '') +
      (r.endless ? tag('endless') : '') +
      dim([dl(r), r.role, r.time, r.turnText, r.status, r.diff, r.phase]) +
      dim([r.played ? t('played', t('hm', Math.floor(r.played / 3600), Math.floor(r.played % 3600 / 60))) : '', r.lastPlayed ? t('last', r.lastPlayed) : '', r.saveBytes ? size(r.saveBytes) : '']) +
      note(r.note);
    if (bh) h += '<div class="sb-warn">' + esc(t('behind', bh.day, bh.turn)) + ' ' +
      (mine ? '' : bq(t('restore'), t('cRestore', r.name), ['restore', s, bh.id])) +
      bc('dismiss', ['dismiss', s]) + '</div>';
    h += '<div>' + (inRun ? '' : bsay('load', ['load', r.file])) + bc('backup', ['backup', s]) +
      (mine ? '' : b('main', t('rename'), function () { ask({ title: t('newName', r.name), value: r.name, name: true }, function (n) { if (n !== r.name) cmd('rename', s, n); }); })) +
      bc('duplicate', ['duplicate', s]) +
      (mine ? '' : bq(t('del'), t('cDelete', r.name), ['deletesave', s], 'sb-red')) +
      bc('folder', ['openfolder', s]) +
      b('main', t('exportrun'), function () { ask({ title: t('exportrun') + ': ' + r.name, checks: [[t('exAll'), true], [t('exExtras'), true]] }, function (_, c) { say('exportrun', s, c[0], c[1]); }); }) +
      bc('detail', ['detail', s]) +
      bn(r.name, r.note, function (v) { cmd('savenote', s, v); }) + '</div>';
    var ks = r.backups || [];
    return h + det('r:' + s, mine || (!inRun && i === 0), esc(t('backups', ks.length)),
      ks.length ? ks.map(function (k) { return backup(r, k); }).join('') : dim([t('none')])) + '</div>';
  }

  function render() {
    var v = S.v, el = document.getElementById('sb-main'), body = el.querySelector('.sb-body'), top = body ? body.scrollTop : 0;
    var a = document.activeElement, keep = isField(a) && el.contains(a) ? { id: a.getAttribute('data-set'), val: a.value } : null;
    acts.main = [];
    var used = (v.bytes || 0) + (v.binBytes || 0), bin = v.bin || [], dels = v.deleted || [];
    var h = '<div class="sb-head"><h2>' + esc(t('title')) + '</h2>' +
      (v.inRun ? bc('backupnow', ['backupnow']) : bsay('gamelist', ['gamelist']) + bsay('newgame', ['newgame'])) +
      bc('import', ['import']) + bc('importlist', ['importlist']) +
      bsay('close', ['close']) + '</div><div class="sb-head sb-dim">' +
      esc(t('space', size(used), v.limit > 0 ? size(v.limit) : t('nolimit'))) +
      (v.limit > 0 ? ' <span class="sb-bar"><i style="width:' + Math.min(100, Math.round(used * 100 / v.limit)) + '%"></i></span>' : '') +
      (v.key ? ' · ' + esc(t('key', v.key)) : '') + (v.version ? ' · v' + esc(v.version) : '') + ' · ' + esc(v.folder) + '</div><div class="sb-body">';
    h += (v.runs || []).length ? v.runs.map(run).join('') : dim([t('noRuns')]);
    if (dels.length) h += det('deleted', false, esc(t('deleted', dels.length)), dels.map(function (d) {
      return '<div class="sb-run"><b>' + esc(d.name) + '</b> ' + bq(t('forever'), t('cRunForever', d.name), ['bindeleterun', d.stem], 'sb-red') +
        dim([dl(d), d.daysLeft < 0 ? t('kept') : t('left', d.daysLeft)]) + (d.backups || []).map(function (k) { return backup(d, k, true); }).join('') + '</div>';
    }).join(''));
    h += det('bin', false, esc(t('trash', bin.length)), (bin.length ? bq(t('empty'), t('cEmpty'), ['binempty'], 'sb-red') : '') +
      bin.map(function (e) {
        return '<div class="sb-bk">' + img(e.shot && ['Bin', e.stem, e.id, 'shot.jpg']) + '<div class="sb-bi"><b>' + esc(e.name) + '</b> · ' + esc(kind(e.kind)) + ' · ' + esc(e.at) +
          dim([dl(e), t(e.why === 'thinned' ? 'thinned' : 'removed'), t('binned', e.binned), e.daysLeft < 0 ? t('kept') : t('left', e.daysLeft), size(e.bytes)]) + '</div><div>' +
          bc('putback', ['binputback', e.stem, e.id]) +
          bq(t('forever'), t('cForever'), ['bindelete', e.stem, e.id], 'sb-red') + '</div></div>';
      }).join(''));
    var set = v.settings || {};
    h += det('settings', false, esc(t('settings')), '<div class="sb-set">' + Object.keys(set).map(function (id) {
      var val = set[id], f = /^(true|false)$/i.test(val), n = /^-?\d+(\.\d+)?$/.test(val);
      return '<span>' + esc(id) + '</span><div><input data-set="' + esc(id) + '" type="' +
        (f ? 'checkbox"' + (/^true$/i.test(val) ? ' checked' : '') : (n ? 'number' : 'text') + '" value="' + esc(val) + '"') + '></div>';
    }).join('') + '</div>');
    el.innerHTML = h + '</div>';
    el.querySelector('.sb-body').scrollTop = top;
    // A setting being typed in survives a refresh.
    var again = keep && keep.id && el.querySelector('[data-set="' + keep.id.replace(/["\\]/g, '\\$&') + '"]');
    if (again) { again.value = keep.val; again.focus(); }
    root.querySelector('.sb-wait').textContent = t('working');
    syncTyping();
  }

  function stats(st) {
    if (!st) return '';
    return ['life', 'satiety', 'mood', 'stamina'].map(function (m) { var p = st[m] || [0, 0]; return t(m) + ' ' + p[0] + (p[1] > 0 ? '/' + p[1] : ''); })
      .concat([t('planning') + ' ' + st.planning, t('survival') + ' ' + st.survival, t('items') + ' ' + st.items]).join(' · ');
  }
  function items(list, names) {
    return Object.keys(list || {}).map(function (id) {
      var n = names[id] || [], icon = n[2] && /[:\/]/.test(n[2]) ? '<img src="' + esc(n[2]) + '"> ' : '';
      return '<span class="sb-chip">' + icon + esc((S.zh && n[1]) || n[0] || '#' + id) + ' ×' + list[id] + '</span>';
    }).join('');
  }
  function drawDetail() {
    var d = S.det, names = d.names || {}, its = d.items || {}, r = null;
    (S.v ? (S.v.runs || []).concat(S.v.deleted || []) : []).forEach(function (x) { if (x.stem.toLowerCase() === d.stem.toLowerCase()) r = x; });
    acts.det = [];
    var h = '<div class="sb-box sb-wide"><div class="sb-t">' + esc(t('detail')) + ': ' + esc(r ? r.name : d.stem) + ' ' + b('det', t('close'), function () { shut('sb-det'); }) + '</div>';
    if (d.now) h += hd('now') + esc(stats(d.now)) + '<br>' + items(d.nowItems, names);
    var ks = (r && r.backups || []).filter(function (k) { return k.stats || its[k.id]; });
    if (ks.length) h += '<table class="sb-tb">' + ks.map(function (k) {
      return '<tr><td>' + esc(k.at) + '<br>' + esc(kind(k.kind)) + '</td><td>' + esc(dl(k)) + '</td><td>' + esc(stats(k.stats)) + '<br>' + items(its[k.id], names) + '</td></tr>';
    }).join('') + '</table>';
    if ((d.snaps || []).length) h += hd('snaps') + d.snaps.map(function (s) {
      return '<div class="sb-bk"><div class="sb-bi">' + esc(t(s.round ? 'round' : 'daySnap')) + ' · ' + esc(dl(s)) + dim([s.at, size(s.bytes), stats(s.stats)]) + '</div>' +
        bc('copy', ['snapshotasnew', d.stem, s.file], 'det') + '</div>';
    }).join('');
    if ((d.photos || []).length) h += hd('photos') + '<div class="sb-ph">' + d.photos.map(function (p) { return '<img src="' + esc(p) + '">'; }).join('') + '</div>';
    layer('sb-det', h + '</div>');
  }
  function drawImports() {
    var d = S.imp, fs = d.files || [];
    acts.imp = [];
    layer('sb-imp', '<div class="sb-box sb-wide"><div class="sb-t">' + esc(t('impOne')) + ' ' + bc('import', ['import'], 'imp') +
      b('imp', t('close'), function () { shut('sb-imp'); }) + '</div>' + dim([t('impFolder', d.folder)]) +
      (fs.length ? fs.map(function (f) {
        return '<div class="sb-bk"><div class="sb-bi"><b>' + esc(f.file.split(/[\\\/]/).pop()) + '</b>' +
          dim([f.name, f.day ? dl(f) : '', f.loose ? t('loose') : t('points', f.points), f.version ? 'v' + f.version : '', f.at, size(f.bytes)]) + '</div>' +
          (f.readable ? bc('impOne', ['importfile', f.file], 'imp') : dim([t('unreadable')])) + '</div>';
      }).join('') : dim([t('noFiles')])) + '</div>');
  }

  function view(j) { S.v = data(j); S.zh = !!S.v.zh; build(); render(); root.hidden = false; syncTyping(); }
  window.__slsavebackups = {
    open: function (j) {
      if (root) ['sb-dlg', 'sb-imp', 'sb-det'].forEach(shut);
      view(j);
      var cur = root.querySelector('.sb-cur');
      if (cur) cur.scrollIntoView({ block: 'start' });
    },
    show: view,
    nudge: function () { if (!root) return; root.classList.remove('sb-nudge'); void root.offsetWidth; root.classList.add('sb-nudge'); },
    close: function () { if (!root) return; unwait(); unfocus(); ['sb-dlg', 'sb-imp', 'sb-det'].forEach(shut); root.hidden = true; syncTyping(); },
    detail: function (j) { S.det = data(j); build(); drawDetail(); },
    imports: function (j) { S.imp = data(j); build(); drawImports(); },
    escape: function () { if (root && !root.hidden && S.layers.length) shut(S.layers[S.layers.length - 1]); else say('close'); },
    done: unwait
  };
  say('ready');
})();
