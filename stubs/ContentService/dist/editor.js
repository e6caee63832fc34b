// Stand-in of the remote content service: the editor bundle, window.visualizerEditor.open(params, options).
(function () {
    var types = ['Basic', 'List', 'ListAndDetailsPage', 'Detail', 'ContentReferenced'];

    function send(method, url, body, headers) {
        var h = Object.assign({ 'Content-Type': 'application/json' }, headers || {});
        return fetch(url, { method: method, headers: h, body: body ? JSON.stringify(body) : undefined }).then(function (r) {
            if (!r.ok) { return r.text().then(function (t) { throw new Error(method + ' ' + url + ': ' + r.status + ' ' + t); }); }
            return r.text().then(function (t) { return t ? JSON.parse(t) : null; });
        });
    }

    function esc(s) {
        return String(s == null ? '' : s).replace(/[&<>"']/g, function (c) { return '&#' + c.charCodeAt(0) + ';'; });
    }

    function isGuid(s) { return /^[0-9a-f]{8}-([0-9a-f]{4}-){3}[0-9a-f]{12}$/i.test(s); }

    function open(params, options) {
        var api = params.apiUrl.replace(/\/?$/, '/');
        var site = (params.resolvedUrl || '/') + 'API/StructuredContentVisualizer/';
        var tabId = options.tabId || new URLSearchParams(location.search).get('TabId') || (window.dnn && dnn.getVar && dnn.getVar('sf_tabId'));
        var input = document.querySelector('input[name="__RequestVerificationToken"]');
        var moduleHeaders = { ModuleId: options.moduleId, TabId: tabId, RequestVerificationToken: input ? input.value : '' };
        var token;

        function svc(method, path, body) {
            var auth = token ? Promise.resolve(token) : send('POST', site + 'Authorization/GetAuthorizationToken', { ForceNewToken: false }, moduleHeaders)
                .then(function (r) { return (token = r.Token || r.token); });
            return auth.then(function (t) { return send(method, api + path, body, { Authorization: 'Bearer ' + t }); });
        }
        function visualizer(nameOrId) {
            return svc('GET', isGuid(nameOrId) ? 'api/Visualizers/' + nameOrId + '/BasicInfo' : 'api/Visualizers/BasicInfo?name=' + encodeURIComponent(nameOrId));
        }
        function instance() {
            return options.visualizerInstanceId ? svc('GET', 'api/VisualizerInstances/' + options.visualizerInstanceId) : Promise.resolve(null);
        }

        var panel = document.createElement('div');
        panel.style.cssText = 'position:fixed;top:40px;right:40px;z-index:10000;background:#fff;border:1px solid #888;padding:12px;width:380px;font:13px sans-serif;box-shadow:0 2px 12px #0004';
        panel.innerHTML = '<form><div class="ve-fields">Loading...</div><p class="ve-msg" style="color:#b00"></p>' +
            '<button type="submit">Save</button> <button type="button" class="ve-close">Close</button></form>';
        document.body.appendChild(panel);
        var form = panel.querySelector('form');
        var fields = panel.querySelector('.ve-fields');
        var msg = panel.querySelector('.ve-msg');
        panel.querySelector('.ve-close').onclick = function () { panel.remove(); };
        function row(label, html) { return '<label style="display:block;margin:4px 0">' + label + '<br>' + html + '</label>'; }
        function text(name, value) { return '<input name="' + name + '" value="' + esc(value) + '" style="width:100%">'; }
        function fail(e) { msg.textContent = e.message; }
        function value(name) { return form.elements[name].value.trim(); }
        function list(name) { return value(name).split(',').map(function (s) { return s.trim(); }).filter(Boolean); }

        if (options.mode === 'MANAGE_SETTINGS') {
            var current;
            instance().then(function (i) {
                current = i || { Type: 'List', PagingEnabled: true, PageSize: 5, ContentItemIds: [] };
                return Promise.all([current.VisualizerId ? visualizer(current.VisualizerId) : null,
                    current.DetailsVisualizerId ? visualizer(current.DetailsVisualizerId) : null]);
            }).then(function (v) {
                fields.innerHTML = row('Visualizer (name or id)', text('visualizer', v[0] && v[0].Name)) +
                    row('Type', '<select name="type">' + types.map(function (t) {
                        return '<option' + (t === current.Type ? ' selected' : '') + '>' + t + '</option>';
                    }).join('') + '</select>') +
                    row('Details visualizer (name or id)', text('details', v[1] && v[1].Name)) +
                    row('Content item ids (comma-separated, empty = all)', text('ids', (current.ContentItemIds || []).join(','))) +
                    row('Content item query (e.g. Category eq \'News\')', text('query', current.ContentItemQuery)) +
                    row('Details page id', text('detailsPage', options.detailsPageId)) +
                    row('<input type="checkbox" name="paging"' + (current.PagingEnabled ? ' checked' : '') + '> Paging, page size', text('pageSize', current.PageSize)) +
                    row('<input type="checkbox" name="dynamic"' + (current.DynamicFilteringEnabled ? ' checked' : '') + '> Dynamic filtering', '');
            }).catch(fail);

            form.onsubmit = function (e) {
                e.preventDefault();
                var type = value('type');
                var main, details;
                Promise.all([visualizer(value('visualizer')), value('details') ? visualizer(value('details')) : null]).then(function (v) {
                    main = v[0];
                    details = v[1];
                    return type === 'ContentReferenced'
                        ? send('GET', site + 'Visualizer/GetReferencedVisualizer', null, moduleHeaders) : null;
                }).then(function (referenced) {
                    var creation = {
                        Type: type, VisualizerId: main.Id, DetailsVisualizerId: details ? details.Id : null,
                        ContentItemIds: list('ids'), ContentItemQuery: value('query') || null, ReferencedContentItemIds: [],
                        DynamicFilteringEnabled: form.elements.dynamic.checked, PagingEnabled: form.elements.paging.checked,
                        PageSize: parseInt(value('pageSize'), 10) || 0
                    };
                    var previous = options.visualizerInstanceId ? '?previousVisualizerInstanceId=' + options.visualizerInstanceId : '';
                    return svc('POST', 'api/VisualizerInstances' + previous, creation).then(function (saved) {
                        return send('POST', site + 'Settings/Set', {
                            VisualizerInstanceId: saved.Id, VisualizerId: main.Id, DetailsVisualizerId: saved.DetailsVisualizerId,
                            ContentTypeId: main.ContentTypeId, ContentItemIds: saved.ContentItemIds, VisualizerType: type,
                            DetailsPageId: parseInt(value('detailsPage'), 10) || null,
                            DynamicFilteringEnabled: saved.DynamicFilteringEnabled,
                            ReferencedVisualizerInstanceId: referenced ? (referenced.visualizerInstanceId || referenced.VisualizerInstanceId) : null
                        }, moduleHeaders);
                    });
                }).then(function () { location.reload(); }).catch(fail);
            };
        } else {
            var contentTypeId, items = [];
            instance().then(function (i) {
                return visualizer(i.VisualizerId);
            }).then(function (v) {
                contentTypeId = v.ContentTypeId;
                return svc('GET', 'api/ContentItems?contentTypeId=' + contentTypeId);
            }).then(function (list) {
                items = list;
                fields.innerHTML = row('Item', '<select name="pick"><option value="">(new item)</option>' + items.map(function (i, n) {
                        return '<option value="' + n + '">' + esc(i.Name) + '</option>';
                    }).join('') + '</select>') +
                    row('Name', text('name', '')) + row('Slug', text('slug', '')) + row('Tags (comma-separated)', text('tags', '')) +
                    row('Fields (one "Name: value" a line)', '<textarea name="fields" rows="6" style="width:100%"></textarea>');
                form.elements.pick.onchange = function () {
                    var i = items[this.value] || { Tags: [], Fields: {} };
                    form.elements.name.value = i.Name || '';
                    form.elements.slug.value = i.Slug || '';
                    form.elements.tags.value = i.Tags.join(',');
                    form.elements.fields.value = Object.keys(i.Fields).map(function (k) { return k + ': ' + i.Fields[k]; }).join('\n');
                };
            }).catch(fail);

            form.onsubmit = function (e) {
                e.preventDefault();
                var old = items[value('pick')];
                var itemFields = {};
                value('fields').split('\n').forEach(function (line) {
                    var at = line.indexOf(':');
                    if (at > 0) { itemFields[line.slice(0, at).trim()] = line.slice(at + 1).trim(); }
                });
                svc('POST', 'api/ContentItems', {
                    Id: old ? old.Id : null, ContentTypeId: contentTypeId, Name: value('name'), Slug: value('slug'),
                    Tags: list('tags'), Fields: itemFields
                }).then(function (saved) {
                    return send('POST', site + 'VisualizerNotification/NotifyContentItemChange', {
                        PortalId: 0, Action: 'CreateOrUpdate', ContentItemId: saved.Id, ContentTypeId: contentTypeId,
                        Parameters: { OldSlug: old ? old.Slug : saved.Slug, NewSlug: saved.Slug }
                    }, moduleHeaders);
                }).then(function () { location.reload(); }).catch(fail);
            };
        }
    }

    window.visualizerEditor = { open: open };
})();
