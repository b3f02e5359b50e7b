// Web panel of the school bell. It signs in, keeps the session token in sessionStorage and works
// only through the server's JSON API; the server's Content-Security-Policy allows no inline script,
// so every handler is attached here.
(function () {
    'use strict';

    var DAYS = ['Lun', 'Mar', 'Mié', 'Jue', 'Vie', 'Sáb', 'Dom'];
    var token = sessionStorage.getItem('token');
    var user = null;
    var data = null;
    var statusTimer = null;
    var editingAlarmId = null;
    var editingPlaylistId = null;
    var editingUserId = null;
    var playlistTracks = [];

    function $(id) { return document.getElementById(id); }
    function isAdmin() { return user !== null && user.role === 'admin'; }

    // Text always goes in through textContent, so nothing the server sends is read as HTML.
    function el(tag, text) {
        var node = document.createElement(tag);
        if (text !== undefined && text !== null) node.textContent = text;
        return node;
    }

    function button(text, handler) {
        var b = el('button', text);
        b.type = 'button';
        b.addEventListener('click', handler);
        return b;
    }

    function addRow(tbody, cells) {
        var tr = el('tr');
        cells.forEach(function (c) {
            var td = el('td');
            if (c instanceof Node) td.appendChild(c); else td.textContent = c;
            tr.appendChild(td);
        });
        tbody.appendChild(tr);
    }

    function actions(list) {
        var span = el('span');
        list.forEach(function (b) { if (b) { span.appendChild(b); span.appendChild(document.createTextNode(' ')); } });
        return span;
    }

    function fillSelect(select, items, labelOf, emptyLabel) {
        var current = select.value;
        select.textContent = '';
        if (emptyLabel !== undefined) select.appendChild(new Option(emptyLabel, ''));
        items.forEach(function (it) { select.appendChild(new Option(labelOf(it), it.id)); });
        select.value = current;
        if (select.selectedIndex < 0) select.selectedIndex = 0;
    }

    function byId(list, id) {
        return list.filter(function (x) { return x.id === id; })[0] || null;
    }

    function showMessage(text, ok) {
        var m = $('mensaje');
        m.textContent = text;
        m.className = ok ? 'ok' : '';
        m.hidden = !text;
    }

    function errorText(err) {
        return err instanceof TypeError ? 'No se pudo conectar con el servidor.' : err.message;
    }

    function showError(err) { showMessage(errorText(err), false); }

    // Calls the API with the session token. A 401 goes back to the sign-in form; any failure
    // rejects with the server's error text.
    function api(method, path, body) {
        var opts = { method: method, headers: { 'Authorization': 'Bearer ' + token } };
        if (body instanceof Blob || body instanceof FormData) {
            opts.body = body;
        } else if (body !== undefined) {
            opts.body = JSON.stringify(body);
            opts.headers['Content-Type'] = 'application/json';
        }
        return fetch(path, opts).then(function (res) {
            return res.json().catch(function () { return {}; }).then(function (json) {
                if (res.status === 401) showSignIn();
                if (!res.ok) throw new Error(json.error || ('Error ' + res.status));
                return json;
            });
        });
    }

    // Runs an action; on success it shows okText and reloads what it may have changed.
    function run(promise, okText) {
        return promise.then(function () {
            showMessage(okText, true);
            return loadAll();
        }).catch(showError);
    }

    function ask(text) { return window.confirm(text); }

    // --- Session ---

    function showSignIn() {
        clearInterval(statusTimer);
        statusTimer = null;
        token = null;
        user = null;
        sessionStorage.removeItem('token');
        $('panel').hidden = true;
        $('acceso').hidden = false;
    }

    function showPanel(u) {
        user = u;
        $('usuario').textContent = u.displayName + ' (' + (isAdmin() ? 'Administrador' : 'Gestor') + ')';
        document.querySelectorAll('.solo-admin').forEach(function (n) { n.hidden = !isAdmin(); });
        $('exportar').href = '/api/backup/export?token=' + encodeURIComponent(token);
        $('acceso').hidden = true;
        $('panel').hidden = false;
        showMessage('');
        loadAll();
        clearInterval(statusTimer);
        statusTimer = setInterval(function () { loadStatus().catch(showError); }, 3000);
    }

    $('form-login').addEventListener('submit', function (e) {
        e.preventDefault();
        var f = e.target;
        $('error-login').textContent = '';
        api('POST', '/api/auth/login', { username: f.username.value, password: f.password.value }).then(function (json) {
            token = json.token;
            sessionStorage.setItem('token', token);
            f.password.value = '';
            showPanel(json.user);
        }).catch(function (err) {
            $('error-login').textContent = errorText(err);
        });
    });

    $('salir').addEventListener('click', function () {
        api('POST', '/api/auth/logout').catch(function () { }).then(showSignIn);
    });

    // --- Loading ---

    function loadAll() {
        var jobs = [loadStatus(), loadData()];
        if (isAdmin()) jobs.push(loadUsers(), loadLogs());
        return Promise.all(jobs).catch(showError);
    }

    function loadStatus() {
        return api('GET', '/api/status').then(function (s) {
            var t = el('table');
            var p = s.playback;
            var playing = 'Nada';
            if (p.isPlaying) {
                playing = p.currentAlarmName + ' — ' + p.currentTrackName + (p.playlistName ? ' (' + p.playlistName + ')' : '') +
                    ', ' + p.elapsedSeconds + ' / ' + (p.targetDurationSeconds > 0 ? p.targetDurationSeconds + ' s' : 'hasta el siguiente timbre');
            }
            var next = 'Ninguno';
            if (s.nextAlarm) {
                next = s.nextAlarm.name + ' a las ' + s.nextAlarm.time + ' (dentro de ' + Math.round(s.nextAlarm.secondsUntil / 60) + ' min)';
            }
            [
                ['Fecha y hora', s.currentDate + ' ' + s.currentTime + ' (' + DAYS[s.currentDayOfWeek - 1] + ')'],
                ['Sistema', s.systemEnabled ? 'Activado' : 'Pausado'],
                ['Perfil activo', s.currentProfileName],
                ['Festivo', s.isHoliday ? s.currentHolidayName : 'No'],
                ['Direcciones del panel', s.serverLanIps.map(function (ip) { return 'http://' + ip + ':' + s.serverPort + '/'; }).join('  ')],
                ['Próximo timbre', next],
                ['Sonando', playing]
            ].forEach(function (r) { addRow(t, [el('strong', r[0]), r[1]]); });
            $('estado').textContent = '';
            $('estado').appendChild(t);
        });
    }

    function loadData() {
        return api('GET', '/api/data').then(function (d) {
            data = d;
            var filter = $('filtro-perfil');
            var first = filter.options.length === 0;
            fillSelect(filter, d.profiles, function (p) { return p.name; }, 'Todos');
            if (first) filter.value = d.activeProfileId;
            renderAlarms();
            renderAudio();
            renderPlaylists();
            renderAdminData();
        });
    }

    // --- Bells ---

    function soundOf(a) {
        if (a.type === 'playlist') {
            var pl = byId(data.playlists, a.playlistId);
            return 'Lista: ' + (pl ? pl.name : '(no encontrada)');
        }
        var au = byId(data.audioFiles, a.audioId);
        return au ? au.originalName : '(no encontrado)';
    }

    function renderAlarms() {
        var tbody = $('timbres');
        var profileId = $('filtro-perfil').value;
        tbody.textContent = '';
        data.alarms.filter(function (a) { return !profileId || a.profileId === profileId; }).forEach(function (a) {
            var prof = byId(data.profiles, a.profileId);
            addRow(tbody, [
                a.time, a.name, prof ? prof.name : a.profileId,
                a.days.map(function (d) { return DAYS[d - 1]; }).join(' '),
                soundOf(a),
                a.durationMode === 'until_next' ? 'Hasta el siguiente' : a.durationSeconds + ' s',
                a.enabled ? 'Sí' : 'No',
                actions([
                    button(isAdmin() ? 'Editar' : 'Cambiar sonido', function () { openAlarmForm(a); }),
                    isAdmin() && button('Sonar ahora', function () {
                        run(api('POST', '/api/playback/trigger', { alarmId: a.id }), 'Sonando «' + a.name + '».');
                    }),
                    isAdmin() && button('Borrar', function () {
                        if (ask('¿Borrar el timbre «' + a.name + '»?')) run(api('DELETE', '/api/alarms/' + a.id), 'Timbre borrado.');
                    })
                ])
            ]);
        });
    }

    $('filtro-perfil').addEventListener('change', renderAlarms);

    (function buildDays() {
        DAYS.forEach(function (name, i) {
            var label = el('label');
            var box = el('input');
            box.type = 'checkbox';
            box.name = 'day';
            box.value = String(i + 1);
            label.appendChild(box);
            label.appendChild(document.createTextNode(' ' + name));
            $('dias').appendChild(label);
        });
    })();

    function openAlarmForm(a) {
        var f = $('form-timbre');
        editingAlarmId = a ? a.id : null;
        a = a || { name: '', profileId: $('filtro-perfil').value || data.activeProfileId, time: '08:00:00', days: [1, 2, 3, 4, 5], enabled: true,
            type: 'single', audioId: '', playlistId: '', durationMode: 'fixed', durationSeconds: 15, startOffsetSeconds: 0, volume: 100, fadeInOut: true };
        $('titulo-timbre').textContent = editingAlarmId ? (isAdmin() ? 'Editar timbre' : 'Cambiar el sonido de «' + a.name + '»') : 'Nuevo timbre';
        fillSelect(f.profileId, data.profiles, function (p) { return p.name; });
        fillSelect(f.audioId, data.audioFiles, function (x) { return x.originalName; }, '(ninguno)');
        fillSelect(f.playlistId, data.playlists, function (x) { return x.name; }, '(ninguna)');
        ['name', 'profileId', 'time', 'type', 'audioId', 'playlistId', 'durationMode', 'durationSeconds', 'startOffsetSeconds', 'volume'].forEach(function (k) {
            f[k].value = a[k];
        });
        f.enabled.checked = a.enabled;
        f.fadeInOut.checked = a.fadeInOut;
        f.querySelectorAll('input[name=day]').forEach(function (box) { box.checked = a.days.indexOf(Number(box.value)) >= 0; });
        f.querySelectorAll('fieldset.horario').forEach(function (fs) { fs.disabled = !isAdmin(); });
        f.hidden = false;
        f.scrollIntoView();
    }

    $('nuevo-timbre').addEventListener('click', function () { openAlarmForm(null); });

    $('form-timbre').addEventListener('submit', function (e) {
        e.preventDefault();
        var f = e.target;
        var sound = { type: f.type.value, audioId: f.audioId.value, playlistId: f.playlistId.value, startOffsetSeconds: Number(f.startOffsetSeconds.value) };
        var request;
        if (!isAdmin()) {
            request = api('PUT', '/api/alarms/' + editingAlarmId + '/media', sound);
        } else {
            var bell = Object.assign(sound, {
                name: f.name.value, profileId: f.profileId.value, time: f.time.value, enabled: f.enabled.checked,
                days: Array.prototype.filter.call(f.querySelectorAll('input[name=day]'), function (b) { return b.checked; }).map(function (b) { return Number(b.value); }),
                durationMode: f.durationMode.value, durationSeconds: Number(f.durationSeconds.value),
                volume: Number(f.volume.value), fadeInOut: f.fadeInOut.checked
            });
            request = editingAlarmId ? api('PUT', '/api/alarms/' + editingAlarmId, bell) : api('POST', '/api/alarms', bell);
        }
        run(request.then(function () { f.hidden = true; }), 'Timbre guardado.');
    });

    // --- Audio ---

    function renderAudio() {
        var tbody = $('audios');
        tbody.textContent = '';
        data.audioFiles.forEach(function (au) {
            var player = el('audio');
            player.controls = true;
            player.preload = 'none';
            player.src = '/api/audio/stream/' + encodeURIComponent(au.id) + '?token=' + encodeURIComponent(token);
            addRow(tbody, [au.originalName, Math.round(au.sizeBytes / 1024) + ' KB', au.uploadedBy, player,
                actions([isAdmin() && button('Borrar', function () {
                    if (ask('¿Borrar «' + au.originalName + '»? También se quitará de las listas.')) run(api('DELETE', '/api/audio/' + au.id), 'Audio borrado.');
                })])]);
        });
    }

    $('form-audio').addEventListener('submit', function (e) {
        e.preventDefault();
        var f = e.target;
        var form = new FormData();
        form.append('file', f.file.files[0]);
        run(api('POST', '/api/audio/upload', form).then(function () { f.reset(); }), 'Audio subido.');
    });

    // --- Playlists ---

    function trackName(id) {
        var au = byId(data.audioFiles, id);
        return au ? au.originalName : id;
    }

    function renderPlaylists() {
        var tbody = $('listas');
        tbody.textContent = '';
        data.playlists.forEach(function (pl) {
            addRow(tbody, [pl.name, pl.trackIds.map(trackName).join(', '), pl.shuffle ? 'Sí' : 'No',
                actions([
                    button('Editar', function () { openPlaylistForm(pl); }),
                    isAdmin() && button('Borrar', function () {
                        if (ask('¿Borrar la lista «' + pl.name + '»?')) run(api('DELETE', '/api/playlists/' + pl.id), 'Lista borrada.');
                    })
                ])]);
        });
        fillSelect($('pista-nueva'), data.audioFiles, function (x) { return x.originalName; });
    }

    function renderTracks() {
        var ol = $('pistas');
        ol.textContent = '';
        playlistTracks.forEach(function (id, i) {
            var li = el('li', trackName(id) + ' ');
            li.appendChild(actions([
                i > 0 && button('↑', function () {
                    playlistTracks.splice(i - 1, 0, playlistTracks.splice(i, 1)[0]);
                    renderTracks();
                }),
                button('Quitar', function () { playlistTracks.splice(i, 1); renderTracks(); })
            ]));
            ol.appendChild(li);
        });
    }

    function openPlaylistForm(pl) {
        var f = $('form-lista');
        editingPlaylistId = pl ? pl.id : null;
        $('titulo-lista').textContent = pl ? 'Editar lista' : 'Nueva lista';
        f.name.value = pl ? pl.name : '';
        f.shuffle.checked = pl ? pl.shuffle : true;
        playlistTracks = pl ? pl.trackIds.slice() : [];
        renderTracks();
        f.hidden = false;
        f.scrollIntoView();
    }

    $('nueva-lista').addEventListener('click', function () { openPlaylistForm(null); });
    $('anadir-pista').addEventListener('click', function () {
        if ($('pista-nueva').value) playlistTracks.push($('pista-nueva').value);
        renderTracks();
    });

    $('form-lista').addEventListener('submit', function (e) {
        e.preventDefault();
        var f = e.target;
        var body = { name: f.name.value, trackIds: playlistTracks, shuffle: f.shuffle.checked };
        var request = editingPlaylistId ? api('PUT', '/api/playlists/' + editingPlaylistId, body) : api('POST', '/api/playlists', body);
        run(request.then(function () { f.hidden = true; }), 'Lista guardada.');
    });

    // --- Admin only: alerts, settings, holidays ---

    function renderAdminData() {
        if (!isAdmin()) return;
        var alerts = $('alertas');
        alerts.textContent = '';
        data.specialAlerts.forEach(function (al) {
            alerts.appendChild(button(al.name, function () {
                if (ask('¿Activar la alerta «' + al.name + '»?')) run(api('POST', '/api/playback/emergency', { alertId: al.id }), 'Alerta activada: ' + al.name);
            }));
            alerts.appendChild(document.createTextNode(' '));
        });

        var f = $('form-ajustes');
        fillSelect(f.activeProfileId, data.profiles, function (p) { return p.name; });
        f.activeProfileId.value = data.activeProfileId;
        f.systemEnabled.checked = data.systemEnabled;

        var tbody = $('festivos');
        tbody.textContent = '';
        data.holidays.forEach(function (h) {
            addRow(tbody, [h.name, h.startDate, h.endDate, button('Borrar', function () {
                run(api('DELETE', '/api/holidays/' + h.id), 'Festivo borrado.');
            })]);
        });
    }

    $('parar').addEventListener('click', function () {
        run(api('POST', '/api/playback/stop'), 'Reproducción detenida.');
    });

    $('form-ajustes').addEventListener('submit', function (e) {
        e.preventDefault();
        var f = e.target;
        run(api('PUT', '/api/settings/profile', { activeProfileId: f.activeProfileId.value, systemEnabled: f.systemEnabled.checked }), 'Ajustes guardados.');
    });

    $('form-perfil').addEventListener('submit', function (e) {
        e.preventDefault();
        var f = e.target;
        run(api('POST', '/api/profiles', { name: f.name.value, description: f.description.value }).then(function () { f.reset(); }), 'Perfil creado.');
    });

    $('form-festivo').addEventListener('submit', function (e) {
        e.preventDefault();
        var f = e.target;
        run(api('POST', '/api/holidays', { name: f.name.value, startDate: f.startDate.value, endDate: f.endDate.value }).then(function () { f.reset(); }), 'Festivo añadido.');
    });

    // --- Admin only: users, log, backup ---

    function loadUsers() {
        return api('GET', '/api/users').then(function (res) {
            var tbody = $('usuarios');
            tbody.textContent = '';
            res.users.forEach(function (u) {
                addRow(tbody, [u.username, u.displayName, u.role === 'admin' ? 'Administrador' : 'Gestor', actions([
                    button('Editar', function () { openUserForm(u); }),
                    button('Borrar', function () {
                        if (ask('¿Borrar el usuario «' + u.username + '»?')) run(api('DELETE', '/api/users/' + u.id), 'Usuario borrado.');
                    })
                ])]);
            });
        });
    }

    function openUserForm(u) {
        var f = $('form-usuario');
        editingUserId = u ? u.id : null;
        $('titulo-usuario').textContent = u ? 'Editar usuario (deje la contraseña vacía para no cambiarla)' : 'Nuevo usuario';
        f.username.value = u ? u.username : '';
        f.username.disabled = !!u;
        f.displayName.value = u ? u.displayName : '';
        f.role.value = u ? u.role : 'gestor';
        f.password.value = '';
        f.hidden = false;
        f.scrollIntoView();
    }

    $('nuevo-usuario').addEventListener('click', function () { openUserForm(null); });

    $('form-usuario').addEventListener('submit', function (e) {
        e.preventDefault();
        var f = e.target;
        var body = { displayName: f.displayName.value, role: f.role.value, password: f.password.value };
        var request;
        if (editingUserId) {
            request = api('PUT', '/api/users/' + editingUserId, body);
        } else {
            body.username = f.username.value;
            request = api('POST', '/api/users', body);
        }
        run(request.then(function () { f.hidden = true; }), 'Usuario guardado.');
    });

    function loadLogs() {
        return api('GET', '/api/logs').then(function (res) {
            var tbody = $('registro');
            tbody.textContent = '';
            res.logs.forEach(function (l) { addRow(tbody, [l.timestamp, l.username + ' (' + l.role + ')', l.action, l.details, l.ip]); });
        });
    }

    $('form-importar').addEventListener('submit', function (e) {
        e.preventDefault();
        var f = e.target;
        if (ask('La copia sustituirá toda la configuración actual. ¿Continuar?')) {
            run(api('POST', '/api/backup/import', f.file.files[0]).then(function () { f.reset(); }), 'Copia de seguridad importada.');
        }
    });

    document.querySelectorAll('form .cancelar').forEach(function (b) {
        b.addEventListener('click', function () { b.form.hidden = true; });
    });

    // --- Start: resume a session kept in this tab, or ask to sign in ---

    if (token) {
        api('GET', '/api/auth/me').then(function (res) { showPanel(res.user); }).catch(function () { showSignIn(); });
    } else {
        showSignIn();
    }
})();
