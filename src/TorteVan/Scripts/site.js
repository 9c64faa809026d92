(function () {
    var q = function (s, r) { return (r || document).querySelector(s); };
    var qa = function (s, r) { return Array.prototype.slice.call((r || document).querySelectorAll(s)); };
    var opts = { credentials: 'same-origin' };

    function showError(msg) {
        var box = q('#alerts'), d = document.createElement('div');
        d.className = 'alert alert-danger'; d.textContent = msg; box.appendChild(d);
    }

    function fill(sel) {
        var f = q('[data-lookup-filter]', sel.parentNode), b = new URLSearchParams();
        b.append('pageSize', '100');
        b.append('filter', f ? f.value : '');
        JSON.parse(sel.dataset.exclude || '[]').forEach(function (i) { b.append('idsToExcluede', i); });
        if (sel.dataset.lecturerId) b.append('lecturerId', sel.dataset.lecturerId);
        var cur = sel.value && sel.value !== '0' ? sel.value : sel.dataset.selected;
        fetch(sel.dataset.lookup, { method: 'POST', body: b, credentials: 'same-origin' }).then(function (r) { return r.json(); }).then(function (j) {
            var keys = sel.dataset.text.split(',');
            sel.innerHTML = '<option value="0"></option>';
            j.rows.forEach(function (row) {
                sel.add(new Option(keys.map(function (k) { return row[k]; }).join(' - '), row[sel.dataset.key]));
            });
            if (cur) sel.value = cur;
        });
    }

    function init(root) { qa('select[data-lookup]', root).forEach(fill); }

    function load(el, url) {
        el.dataset.childList = url;
        fetch(url, opts).then(function (r) { return r.text(); }).then(function (h) { el.innerHTML = h; init(el); });
    }

    function host(html) {
        var h = q('[data-child-host]');
        h.innerHTML = html;
        init(h);
    }

    document.addEventListener('DOMContentLoaded', function () {
        qa('[data-child-list]').forEach(function (el) { load(el, el.dataset.childList); });
        init(document);
    });

    document.addEventListener('click', function (e) {
        var a = e.target.closest('a[data-child-form]');
        if (!a) return;
        e.preventDefault();
        var u = new URL(a.href), from = a.dataset.lecturerFrom && q('[name="' + a.dataset.lecturerFrom + '"]');
        if (from && from.value && from.value !== '0') u.searchParams.set('lecturerId', from.value);
        fetch(u, opts).then(function (r) { return r.text(); }).then(host);
    });

    document.addEventListener('submit', function (e) {
        var f = e.target;
        if (!f.matches('form[data-ajax]')) return;
        e.preventDefault();
        fetch(f.action, { method: 'POST', body: new FormData(f), credentials: 'same-origin' }).then(function (r) {
            if ((r.headers.get('content-type') || '').indexOf('json') < 0) return r.text().then(host);
            return r.json().then(function (j) {
                var url = j.Url || j.url || j.urlToGo, err = j.Error || j.Err || j.errorMsg, list = q('[data-child-list]');
                if (url) { load(list, url); q('[data-child-host]').innerHTML = ''; }
                if (err) showError(err);
            });
        });
    });

    document.addEventListener('input', function (e) {
        if (e.target.matches('[data-lookup-filter]')) init(e.target.parentNode);
    });

    function index(s) { return isNaN(s.value) ? s.selectedIndex - (s.options[0].value === '' ? 1 : 0) : s.value; }

    document.addEventListener('change', function (e) {
        var s = e.target, f = s.form;
        if (!f) return;
        if (f.dataset.rateUrl && (s.name === 'ClassID' || s.name === 'MonthForPay')) {
            var c = f.elements.ClassID.value, m = f.elements.MonthForPay.value;
            if (!c || c === '0' || !m) return;
            fetch(f.dataset.rateUrl + '?classID=' + c + '&month=' + m, opts).then(function (r) { return r.json(); }).then(function (j) {
                f.elements.LectureRate.value = j.amount;
                f.elements.PaidStudentCount.value = j.totalPaidStudents;
                f.elements.Amount.value = j.total;
            });
        }
        if (f.dataset.feeUrl && s.name === 'Type' && s.value !== '') {
            fetch(f.dataset.feeUrl + '?classRegID=' + f.dataset.classregId + '&type=' + index(s), opts).then(function (r) { return r.json(); }).then(function (j) {
                f.elements.Amount.value = j.fee;
            });
        }
    });
})();
