(function () {
    const doc = JSON.parse(document.getElementById('letterDocumentData').textContent);
    const editor = document.getElementById('letterEditor');
    const pagesElement = document.getElementById('letterPages');
    const status = document.getElementById('letterStatus');
    const imageInput = document.getElementById('letterImageInput');
    const fonts = ['Arial', 'Times New Roman', 'Courier New', 'Georgia', 'Verdana'];
    const pageImages = doc.pages.map(page => page.images);
    let currentPage = 0;
    let savedRange = null;

    function runElement(run) {
        const span = document.createElement('span');
        span.textContent = run.text;
        span.style.fontFamily = '"' + run.fontFamily + '"';
        span.style.fontSize = run.fontSize + 'pt';
        span.style.fontWeight = run.bold ? 'bold' : 'normal';
        span.style.fontStyle = run.italic ? 'italic' : 'normal';
        span.style.textDecoration = run.underline ? 'underline' : 'none';
        span.style.color = run.color;
        return span;
    }

    function fillRegion(region, paragraphs) {
        for (const paragraph of paragraphs) {
            const div = document.createElement('div');
            div.style.textAlign = paragraph.alignment;
            paragraph.runs.forEach(run => div.appendChild(runElement(run)));
            if (!div.textContent) div.appendChild(document.createElement('br'));
            region.appendChild(div);
        }
    }

    function addPage(body) {
        const page = document.createElement('section');
        page.className = 'letter-page';
        for (const name of ['header', 'body', 'footer']) {
            const region = document.createElement('div');
            region.className = 'letter-region letter-' + name;
            region.dataset.region = name;
            region.contentEditable = 'true';
            if (name === 'body') fillRegion(region, body);
            else if (pagesElement.firstElementChild) region.innerHTML = pagesElement.firstElementChild.querySelector('.letter-' + name).innerHTML;
            else fillRegion(region, doc[name]);
            page.appendChild(region);
        }
        pagesElement.appendChild(page);
    }

    function rgbToHex(value) {
        return '#' + value.match(/\d+(\.\d+)?/g).slice(0, 3).map(n => Math.round(+n).toString(16).padStart(2, '0')).join('');
    }

    function runOf(textNode, region) {
        const style = getComputedStyle(textNode.parentElement);
        const family = style.fontFamily.split(',')[0].replace(/["']/g, '').trim();
        let underline = false;
        for (let element = textNode.parentElement; element !== region; element = element.parentElement) {
            if (getComputedStyle(element).textDecorationLine.includes('underline')) underline = true;
        }
        return {
            text: textNode.data,
            fontFamily: fonts.includes(family) ? family : 'Arial',
            fontSize: Math.min(72, Math.max(6, Math.round(parseFloat(style.fontSize) * 0.75 * 10) / 10)),
            bold: parseInt(style.fontWeight, 10) >= 600,
            italic: style.fontStyle !== 'normal',
            underline: underline,
            color: rgbToHex(style.color)
        };
    }

    function paragraphOf(nodes, alignFrom, region) {
        const align = getComputedStyle(alignFrom).textAlign;
        const paragraph = { alignment: align.includes('center') ? 'center' : /right|end/.test(align) ? 'right' : 'left', runs: [] };
        for (const root of nodes) {
            const walker = document.createTreeWalker(root, NodeFilter.SHOW_TEXT);
            for (let node = root.nodeType === Node.TEXT_NODE ? root : walker.nextNode(); node; node = walker.nextNode()) {
                const run = runOf(node, region);
                const last = paragraph.runs[paragraph.runs.length - 1];
                if (last && ['fontFamily', 'fontSize', 'bold', 'italic', 'underline', 'color'].every(key => last[key] === run[key])) last.text += run.text;
                else paragraph.runs.push(run);
            }
        }
        return paragraph;
    }

    function paragraphsOf(container, region, paragraphs) {
        let loose = [];
        const flush = () => {
            if (loose.length) paragraphs.push(paragraphOf(loose, container, region));
            loose = [];
        };
        for (const node of container.childNodes) {
            if (node.nodeType === Node.ELEMENT_NODE && getComputedStyle(node).display === 'block') {
                flush();
                if (node.querySelector('div, p')) paragraphsOf(node, region, paragraphs);
                else paragraphs.push(paragraphOf([node], node, region));
            } else {
                loose.push(node);
            }
        }
        flush();
        return paragraphs;
    }

    function serialize() {
        const pages = Array.from(pagesElement.children);
        const read = (page, name) => {
            const region = page.querySelector('.letter-' + name);
            return paragraphsOf(region, region, []);
        };
        return {
            version: 1,
            header: read(pages[0], 'header'),
            footer: read(pages[0], 'footer'),
            headerImages: doc.headerImages,
            footerImages: doc.footerImages,
            pages: pages.map((page, index) => ({ body: read(page, 'body'), images: pageImages[index] }))
        };
    }

    function regionImages(image, pageIndex) {
        const center = image.y + image.height / 2;
        return center < 32 ? doc.headerImages : center >= 268 ? doc.footerImages : pageImages[pageIndex];
    }

    function renderImages() {
        pagesElement.querySelectorAll('.letter-image').forEach(element => element.remove());
        Array.from(pagesElement.children).forEach((page, pageIndex) => {
            for (const list of [doc.headerImages, doc.footerImages, pageImages[pageIndex]]) {
                list.forEach(image => page.appendChild(imageElement(image, list, pageIndex)));
            }
        });
    }

    function imageElement(image, list, pageIndex) {
        const box = document.createElement('div');
        box.className = 'letter-image';
        const img = document.createElement('img');
        img.src = image.dataUrl;
        img.draggable = false;
        const handle = document.createElement('span');
        handle.className = 'letter-image-resize';
        box.append(img, handle);
        const place = () => Object.assign(box.style, { left: image.x + 'mm', top: image.y + 'mm', width: image.width + 'mm', height: image.height + 'mm' });
        place();
        box.addEventListener('pointerdown', event => {
            event.preventDefault();
            box.setPointerCapture(event.pointerId);
            const resize = event.target === handle;
            const scale = box.parentElement.getBoundingClientRect().width / 210;
            const start = { px: event.clientX, py: event.clientY, x: image.x, y: image.y, width: image.width, height: image.height };
            const move = moveEvent => {
                const dx = (moveEvent.clientX - start.px) / scale;
                const dy = (moveEvent.clientY - start.py) / scale;
                if (resize) {
                    image.width = Math.max(5, Math.min(210 - image.x, start.width + dx, (297 - image.y) * start.width / start.height));
                    image.height = image.width * start.height / start.width;
                } else {
                    image.x = Math.max(0, Math.min(210 - image.width, start.x + dx));
                    image.y = Math.max(0, Math.min(297 - image.height, start.y + dy));
                }
                place();
            };
            box.addEventListener('pointermove', move);
            box.addEventListener('pointerup', () => {
                box.removeEventListener('pointermove', move);
                list.splice(list.indexOf(image), 1);
                regionImages(image, pageIndex).push(image);
                renderImages();
            }, { once: true });
        });
        return box;
    }

    function regionOf(node) {
        const element = node && (node.nodeType === Node.ELEMENT_NODE ? node : node.parentElement);
        return element && element.closest('.letter-region');
    }

    function restoreSelection() {
        const selection = getSelection();
        const range = selection.rangeCount && regionOf(selection.anchorNode) ? selection.getRangeAt(0).cloneRange() : savedRange;
        if (!range) return null;
        const region = regionOf(range.startContainer);
        region.focus();
        selection.removeAllRanges();
        selection.addRange(range);
        if (selection.isCollapsed) {
            let block = selection.anchorNode;
            while (block && block.parentNode !== region) block = block.parentNode;
            const range = document.createRange();
            range.selectNodeContents(block || region);
            selection.removeAllRanges();
            selection.addRange(range);
        }
        return region;
    }

    function apply(command, value) {
        if (!restoreSelection()) return;
        document.execCommand('styleWithCSS', false, true);
        document.execCommand(command, false, value);
    }

    function setStatus(text) {
        status.textContent = text;
    }

    async function post(url) {
        setStatus('Working...');
        const response = await fetch(url, { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(serialize()) });
        if (!response.ok) setStatus('Failed: ' + ((await response.text()) || response.status));
        return response.ok ? response : null;
    }

    doc.pages.forEach(page => addPage(page.body));
    renderImages();

    document.addEventListener('selectionchange', () => {
        const selection = getSelection();
        if (selection.rangeCount && regionOf(selection.anchorNode)) savedRange = selection.getRangeAt(0).cloneRange();
    });
    pagesElement.addEventListener('focusin', event => {
        currentPage = Array.from(pagesElement.children).indexOf(event.target.closest('.letter-page'));
    });
    pagesElement.addEventListener('input', event => {
        const name = event.target.dataset.region;
        if (name === 'body') return;
        pagesElement.querySelectorAll('.letter-' + name).forEach(region => {
            if (region !== event.target) region.innerHTML = event.target.innerHTML;
        });
    });

    document.querySelectorAll('[data-command]').forEach(button => {
        button.addEventListener('mousedown', event => event.preventDefault());
        button.addEventListener('click', () => apply(button.dataset.command));
    });
    document.getElementById('letterFont').addEventListener('change', event => apply('fontName', event.target.value));
    document.getElementById('letterColor').addEventListener('change', event => apply('foreColor', event.target.value));
    document.getElementById('letterSize').addEventListener('change', event => {
        const region = restoreSelection();
        if (!region) return;
        document.execCommand('styleWithCSS', false, false);
        document.execCommand('fontSize', false, '7');
        region.querySelectorAll('font[size="7"]').forEach(font => {
            font.removeAttribute('size');
            font.style.fontSize = event.target.value + 'pt';
        });
        region.dispatchEvent(new Event('input', { bubbles: true }));
    });

    document.getElementById('letterAddPage').addEventListener('click', () => {
        pageImages.push([]);
        addPage([{ alignment: 'left', runs: [] }]);
        renderImages();
        pagesElement.lastElementChild.scrollIntoView();
        currentPage = pageImages.length - 1;
    });
    document.getElementById('letterAddImage').addEventListener('click', () => imageInput.click());
    imageInput.addEventListener('change', () => {
        const file = imageInput.files[0];
        if (!file) return;
        const reader = new FileReader();
        reader.onload = () => {
            const probe = new Image();
            probe.onload = () => {
                const scale = Math.min(60 / probe.naturalWidth, 60 / probe.naturalHeight);
                pageImages[currentPage].push({ dataUrl: reader.result, x: 20, y: 40, width: probe.naturalWidth * scale, height: probe.naturalHeight * scale });
                renderImages();
                imageInput.value = '';
            };
            probe.src = reader.result;
        };
        reader.readAsDataURL(file);
    });

    document.getElementById('letterSave').addEventListener('click', async () => {
        if (await post(editor.dataset.saveUrl)) setStatus('Saved');
    });
    document.getElementById('letterExport').addEventListener('click', async () => {
        const response = await post(editor.dataset.exportUrl);
        if (!response) return;
        const link = document.createElement('a');
        link.href = URL.createObjectURL(await response.blob());
        link.download = editor.dataset.fileName.replace(/\.letter$/, '') + '.pdf';
        link.click();
        setStatus('Exported');
    });
})();
