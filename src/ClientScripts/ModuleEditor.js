// Opens the content service's editor for a Visualizer module: reads API/Visualizer/GetParams, loads the
// editor script from bundleUrl and opens it for MANAGE_CONTENT or MANAGE_SETTINGS.
window.dnn = window.dnn || {};
window.dnn.visualizerModuleEditorLoad = function (moduleId, isDraft, visualizerInstanceId, mode, permissions, detailsPageId, paneName) {
    var query = new URLSearchParams(window.location.search);
    var tabId = query.get('TabId') || query.get('tabid') || (document.body.getAttribute('data-tabid') || '');
    var input = document.querySelector('input[name="__RequestVerificationToken"]');
    var options = {
        moduleId: moduleId, isDraft: isDraft, visualizerInstanceId: visualizerInstanceId, mode: mode,
        permissions: permissions, detailsPageId: detailsPageId, paneName: paneName
    };

    fetch(window.location.origin + '/API/StructuredContentVisualizer/Visualizer/GetParams', {
        credentials: 'same-origin',
        headers: { ModuleId: moduleId, TabId: tabId, RequestVerificationToken: input ? input.value : '' }
    }).then(function (r) {
        return r.json();
    }).then(function (params) {
        options.tabId = tabId;
        if (window.visualizerEditor) {
            window.visualizerEditor.open(params, options);
            return;
        }
        var script = document.createElement('script');
        script.src = params.bundleUrl + 'editor.js';
        script.onload = function () {
            window.visualizerEditor.open(params, options);
        };
        document.head.appendChild(script);
    });
};
