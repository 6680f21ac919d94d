// The DocuMasker editor: opens a document as page images, masks them and turns them into a PDF.
(function () {
    var editor = document.getElementById('editor');
    var pages = document.getElementById('pages');
    var status = document.getElementById('status');
    var original = null;

    function show(message) {
        status.textContent = message;
    }

    function addPage(src) {
        return new Promise(function (resolve) {
            var image = new Image();
            image.onload = function () {
                var canvas = document.createElement('canvas');
                canvas.width = image.width;
                canvas.height = image.height;
                canvas.getContext('2d').drawImage(image, 0, 0);
                var start = null;
                function point(e) {
                    var r = canvas.getBoundingClientRect();
                    return { x: (e.clientX - r.left) * canvas.width / r.width, y: (e.clientY - r.top) * canvas.height / r.height };
                }
                canvas.addEventListener('mousedown', function (e) { start = point(e); });
                canvas.addEventListener('mouseup', function (e) {
                    if (!start) return;
                    var end = point(e);
                    canvas.getContext('2d').fillRect(Math.min(start.x, end.x), Math.min(start.y, end.y), Math.abs(end.x - start.x), Math.abs(end.y - start.y));
                    start = null;
                });
                pages.appendChild(canvas);
                resolve();
            };
            image.src = src;
        });
    }

    async function open(body, query) {
        show('Opening the document...');
        var response = await fetch('/Document/ToImg' + (query || ''), { method: 'POST', body: body });
        if (!response.ok) {
            show('The document could not be opened (' + response.status + ').');
            return;
        }
        var json = await response.json();
        original = json.Original;
        pages.innerHTML = '';
        for (var i = 0; i < json.pages.length; i++) {
            await addPage(json.pages[i].imageType + ';base64,' + json.pages[i].base64Content);
        }
        show(json.pages.length + ' page(s) opened.');
    }

    async function createPdf(email) {
        var body = { pages: [], Original: original };
        pages.querySelectorAll('canvas').forEach(function (canvas) {
            body.pages.push({ dataUrl: canvas.toDataURL('image/png') });
        });
        if (email) body.email = email;
        show('Creating the PDF...');
        var response = await fetch('/Document/FromImg', { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(body) });
        if (!response.ok) {
            show('The PDF could not be created (' + response.status + ').');
            return null;
        }
        return response.blob();
    }

    async function maskPatterns() {
        var patterns = JSON.parse(editor.dataset.patterns || '[]').map(function (p) { return new RegExp(p); });
        var canvases = pages.querySelectorAll('canvas');
        var masked = 0;
        for (var i = 0; i < canvases.length; i++) {
            var canvas = canvases[i];
            show('Reading page ' + (i + 1) + '...');
            var png = await new Promise(function (resolve) { canvas.toBlob(resolve, 'image/png'); });
            var response = await fetch('/Document/ToTextAndMetadata', { method: 'POST', body: png });
            var text = await response.text();
            var json;
            try {
                json = JSON.parse(text);
            } catch (e) {
                show(text);
                return;
            }
            var ocrPages = (json.ocr && json.ocr.pages) || [];
            ocrPages.forEach(function (page) {
                page.words.forEach(function (word) {
                    if (patterns.some(function (p) { return p.test(word.text); })) {
                        canvas.getContext('2d').fillRect(word.left * canvas.width, word.top * canvas.height, word.width * canvas.width, word.height * canvas.height);
                        masked++;
                    }
                });
            });
        }
        show(masked + ' word(s) masked.');
    }

    document.getElementById('file').addEventListener('change', function (e) {
        if (e.target.files.length > 0) open(e.target.files[0]);
    });
    document.getElementById('open-paste').addEventListener('click', function () {
        open(new Blob([document.getElementById('paste').value], { type: 'text/plain' }), '?paste=true&type=txt');
    });
    document.getElementById('mask-patterns').addEventListener('click', maskPatterns);
    document.getElementById('create-pdf').addEventListener('click', async function () {
        var pdf = await createPdf(null);
        if (!pdf) return;
        var link = document.createElement('a');
        link.href = URL.createObjectURL(pdf);
        link.download = 'Document.pdf';
        link.click();
        show('The PDF was created.');
    });
    var sendMail = document.getElementById('send-mail');
    if (sendMail) {
        sendMail.addEventListener('click', async function () {
            var pdf = await createPdf({
                to: document.getElementById('mail-to').value,
                subject: document.getElementById('mail-subject').value,
                message: document.getElementById('mail-message').value,
                attachmentName: document.getElementById('mail-attachment').value
            });
            if (pdf) show('The PDF was sent to ' + document.getElementById('mail-to').value + '.');
        });
    }

    if (editor.dataset.start) {
        var bytes = Uint8Array.from(atob(editor.dataset.start), function (c) { return c.charCodeAt(0); });
        open(new Blob([bytes]));
    }
})();
