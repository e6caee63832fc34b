// Paging without reload: a pager link (?Page=N) inside a Visualizer module asks API/List/Get for that page
// and the module's wrapper takes the returned Html.
(function () {
    function token() {
        var input = document.querySelector('input[name="__RequestVerificationToken"]');
        return input ? input.value : '';
    }

    document.addEventListener('click', function (e) {
        var link = e.target.closest ? e.target.closest('a[href]') : null;
        var wrapper = link && link.closest('[data-mid]');
        if (!wrapper) {
            return;
        }
        var url = new URL(link.href, window.location.href);
        var page = url.searchParams.get('Page') || url.searchParams.get('page');
        if (!page) {
            return;
        }
        e.preventDefault();
        var query = new URLSearchParams(window.location.search);
        query.set('page', page);
        var filter = url.searchParams.get('filter') || query.get('filter');
        if (filter) {
            query.set('filter', filter);
        }
        var tabId = query.get('TabId') || query.get('tabid') || (document.body.getAttribute('data-tabid') || '');
        fetch(window.location.origin + '/API/StructuredContentVisualizer/List/Get?' + query.toString(), {
            credentials: 'same-origin',
            headers: { ModuleId: wrapper.getAttribute('data-mid'), TabId: tabId, RequestVerificationToken: token() }
        }).then(function (r) {
            return r.json();
        }).then(function (data) {
            wrapper.innerHTML = data.Html;
            window.history.pushState(null, '', url.href);
        });
    });
})();
