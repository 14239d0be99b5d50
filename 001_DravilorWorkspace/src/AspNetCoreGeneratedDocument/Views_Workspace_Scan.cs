/*
 * Renders the document-scanning page: a toolbar, a status line, a canvas preview, a page preview
 * modal and a hidden video element, plus a Scripts section that drives the camera in the browser.
 * The script streams the camera into the hidden video and redraws each frame onto the canvas with
 * an A4-shaped frame. On RECORD it crops the framed region from the full-resolution video, adjusts
 * contrast and keeps the result as a JPEG blob in the pages array. FINISH posts all pages as
 * multipart form data to the UploadScan action and, on success, returns to the workspace index. In
 * the browser, Start must succeed before Switch and RECORD are enabled, and FINISH and Clear are
 * enabled only while pages exist.
 */
namespace AspNetCoreGeneratedDocument
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Html;

    /// <summary>
    /// Ties this page class to the view path it serves, which is how the view engine finds it for
    /// the Workspace controller's Scan view.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Workspace/Scan.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Workspace_Scan : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // These are direct casts: a missing entry gives null, and a value of another type
            // throws InvalidCastException.
            var id = (string)ViewData["id"];
            var dir = (string)ViewData["dir"];
            var name = (string)ViewData["name"];

            // The toolbar starts with only Start and the contrast toggle enabled. The script
            // enables Switch, RECORD, FINISH and Clear as the camera and page state allow.
            WriteLiteral("\r\n<div class=\"position-absolute top-0 start-0 end-0 bottom-0 p-3 d-flex flex-column\" style=\"height: 100%;\">\r\n\r\n    <div class=\"d-flex flex-column flex-grow-1\" style=\"height: 100%;\">\r\n\r\n        <!-- Toolbar -->\r\n        <div class=\"d-flex justify-content-between align-items-center mb-3 flex-wrap gap-2\">\r\n            <div class=\"btn-group\">\r\n                <a");
            // The cancel link returns to the workspace index for the same id and dir. Captured
            // pages live only in page memory, so they are lost when it is followed.
            BeginWriteAttribute("href", " href=\"", 499, "\"", 567, 1);
            WriteAttributeValue("", 506, Url.Action("Index", "Workspace", new {id = id, dir = dir}), 506, 61, false);
            EndWriteAttribute();
            // renderThumbs fills the thumbs group and setStatus fills the status div. min-height 0
            // lets the flex child shrink, so the canvas can be sized from its wrapper.
            WriteLiteral(" class=\"btn btn-primary\"><i class=\"bi bi-x\"></i> cancel</a>\r\n                <button id=\"btnStart\" class=\"btn btn-dark\"><i class=\"bi bi-camera\"></i> Start</button>\r\n                <button id=\"btnSwitch\" disabled class=\"btn btn-dark\"><i class=\"bi bi-phone-flip\"></i></button>\r\n                <button id=\"btnClear\" disabled class=\"btn btn-dark\"><i class=\"bi bi-trash\"></i></button>\r\n                <button id=\"btnContrast\" class=\"btn btn-dark\"><i class=\"bi bi-lightbulb-fill\"></i></button>\r\n            </div>\r\n            <div class=\"btn-group\">\r\n                <button id=\"btnSnap\" disabled class=\"btn btn-dark\"><i class=\"bi bi-camera\"></i> RECORD</button>\r\n                <button id=\"btnUpload\" disabled class=\"btn btn-primary\"><i class=\"bi bi-upload\"></i> FINISH</button>\r\n            </div>\r\n            <div class=\"btn-group\" id=\"thumbs\">\r\n            </div>\r\n        </div>\r\n        <div id=\"status\" role=\"status\" class=\"mb-2\"></div>\r\n\r\n        <!-- Editor -->\r\n        <div class=\"table-responsive d-flex flex-column flex-grow-1\" style=\"min-height: 0; height: 100%;\">\r\n");
            // The canvas is the visible preview, and the hidden video only feeds it frames.
            // playsinline and muted let mobile browsers autoplay the video without going full
            // screen.
            WriteLiteral("            <div id=\"previewWrap\" class=\"flex-grow-1 position-relative\" style=\"min-height:0;\">\r\n                <canvas id=\"preview\"></canvas>\r\n            </div>\r\n        </div>\r\n\r\n    </div>\r\n</div>\r\n\r\n\r\n<div class=\"modal\" tabindex=\"-1\" id=\"pageModal\" data-bs-theme=\"dark\">\r\n    <div class=\"modal-dialog\">\r\n            <div class=\"modal-content\">\r\n                <div class=\"modal-header\">\r\n                    <h5 class=\"modal-title\">page preview</h5>\r\n                    <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button>\r\n                </div>\r\n                <div class=\"modal-body\">\r\n                    <img id=\"pageModalImage\" width=\"100%\" />\r\n                </div>\r\n                <div class=\"modal-footer\">\r\n                    <button type=\"button\" class=\"btn btn-secondary w-100 d-block\" data-bs-dismiss=\"modal\">Close</button>\r\n                </div>\r\n            </div>\r\n    </div>\r\n</div>\r\n\r\n<video id=\"video\" playsinline autoplay muted style=\"display:none;\"></");
            WriteLiteral("video>\r\n\r\n");
            // The layout emits this section where it renders Scripts. The script expects jQuery
            // and bootstrap to be loaded as globals.
            DefineSection("Scripts", async() => {
                // showPreviewModal revokes the previous object URL before creating a new one, so
                // at most one preview blob URL is live. A4_ASPECT is width over height: 210/297 ≈
                // 0.7071, portrait.
                WriteLiteral("\r\n<script>\r\n\r\n    \r\n        function showPreviewModal(p) {\r\n\r\n            const previous = $(\'#pageModalImage\').attr(\'src\');\r\n            if (previous) URL.revokeObjectURL(previous);\r\n            $(\'#pageModalImage\').attr(\'src\', URL.createObjectURL(p.blob));\r\n\r\n            const pageModal = bootstrap.Modal.getOrCreateInstance(\'#pageModal\', {\r\n            });\r\n            pageModal.show();\r\n        }\r\n\r\n        // =========================\r\n        // Konfiguration\r\n        // =========================\r\n        const A4_ASPECT = 210 / 297; // Breite/Höhe (Portrait). ~0.7071\r\n        const UPLOAD_URL = \"");
                // Html.Raw keeps the URL's query separators literal inside the JavaScript string
                // instead of HTML-encoding them.
                Write(Html.Raw(Url.Action("UploadScan", "Workspace", new {id = id, dir = dir, name = name})));
                // stream is the live MediaStream, and devices holds the video inputs.
                // currentDeviceIndex is where Switch advances from, and highContrast is read by
                // manipulatePixels. pages holds the captures in order. resizeCanvasToContainer
                // sets the backing size to the wrapper size times devicePixelRatio: 400×300 CSS
                // pixels at ratio 2 gives 800×600. It reassigns width and height only when they
                // change, because assigning them clears the canvas.
                WriteLiteral("\"; // <- anpassen (dein Endpoint)\r\n\r\n        // Wenn du lieber Landscape-A4 willst:\r\n        // const A4_ASPECT = 297 / 210;\r\n\r\n        // =========================\r\n        // State\r\n        // =========================\r\n        let stream = null;\r\n        let devices = [];\r\n        let currentDeviceIndex = 0;\r\n        var highContrast = true;\r\n\r\n        // Array der \"gescannten Seiten\"\r\n        // Wir speichern hier Blobs + Metadaten; zusätzlich Thumbnails (DataURL) für UI.\r\n        const pages = []; // { blob, mime, w, h, thumbDataUrl }\r\n\r\n        // Canvas/Video\r\n        const $video = $(\"#video\");\r\n        const canvas = document.getElementById(\"preview\");\r\n        const ctx = canvas.getContext(\"2d\", { willReadFrequently: true });\r\n\r\n        let rafId = null;\r\n\r\n        function resizeCanvasToContainer() {\r\n            const wrap = document.getElementById(\"previewWrap\");\r\n            const rect = wrap.getBoundingClientRect();\r\n\r\n            const dpr = window.devicePixelRatio || 1;\r\n\r\n            // CSS ");
                WriteLiteral("size (Display)\r\n            canvas.style.width = rect.width + \"px\";\r\n            canvas.style.height = rect.height + \"px\";\r\n\r\n            // Internal pixel size (Render-Auflösung)\r\n            const newW = Math.max(1, Math.round(rect.width * dpr));\r\n            const newH = Math.max(1, Math.round(rect.height * dpr));\r\n\r\n            if (canvas.width !== newW || canvas.height !== newH) {\r\n                canvas.width = newW;\r\n                canvas.height = newH;\r\n\r\n                // optional: falls du mit \"CSS-Pixeln\" rechnen willst:\r\n                // ctx.setTransform(dpr, 0, 0, dpr, 0, 0);\r\n                // ...dann müsstest du beim Zeichnen auf CSS-Pixel umstellen.\r\n            }\r\n        }\r\n\r\n        // =========================\r\n        // Hilfsfunktionen UI\r\n        // =========================\r\n        function setStatus(text, kind = \"\") {\r\n            $(\"#status\").text(text).removeClass(\"ok err\").addClass(kind);\r\n        }\r\n        function updateCount() {\r\n            $(\"#count\").text(pages.lengt");
                // updateCount enables FINISH and Clear exactly when pages is non-empty.
                // renderThumbs rebuilds every 26×38 thumbnail from scratch, and each one opens its
                // own page in the modal. listCameras keeps only videoinput devices and throws when
                // there are none; start() reports that error in the status line.
                WriteLiteral(@"h);
            $(""#btnUpload"").prop(""disabled"", pages.length === 0);
            $(""#btnClear"").prop(""disabled"", pages.length === 0);
        }
        function renderThumbs() {
            const $t = $(""#thumbs"").empty();
            pages.forEach((p, i) => {
                const $img = $(""<img>"").attr(""src"", p.thumbDataUrl).attr(""alt"", `Seite ${i + 1}`).attr('width', '26').attr('height', '38');
                $img.on('click', function(){
                    showPreviewModal(p);
                });
                $t.append($img);
            });
        }

        // =========================
        // Kamera / Geräte
        // =========================
        async function listCameras() {
            // Hinweis: Labels sind oft erst nach Permission sichtbar.
            const all = await navigator.mediaDevices.enumerateDevices();
            devices = all.filter(d => d.kind === ""videoinput"");
            if (!devices.length) throw new Error(""Keine Videogeräte gefunden."");
    ");
                // stopStream cancels the render loop first, then stops every track so the camera
                // is released. startCameraByDeviceId always stops the old stream first. With no
                // deviceId it asks for the rear-facing camera; otherwise it asks for that exact
                // device. 3840×2160 is an ideal the browser may lower.
                WriteLiteral(@"    }

        async function stopStream() {
            if (rafId) cancelAnimationFrame(rafId);
            rafId = null;

            if (stream) {
                stream.getTracks().forEach(t => t.stop());
                stream = null;
            }
        }

        async function startCameraByDeviceId(deviceId) {
            await stopStream();

            const constraints = {
                audio: false,
                video: {
                    deviceId: deviceId ? { exact: deviceId } : undefined,
                    facingMode: deviceId ? undefined : ""environment"",
                    width: { ideal: 3840 },   // versuch 4K
                    height: { ideal: 2160 },
                    frameRate: { ideal: 30, max: 60 }
                }
            };

            stream = await navigator.mediaDevices.getUserMedia(constraints);
            $video[0].srcObject = stream;

            await $video[0].play();

            // Kamera-Label anzeigen
            const");
                // Continuous focus and exposure are applied only when the track reports them.
                // getCapabilities is optionally chained because not every browser has it. devices
                // is still empty on the first call from start(), so start() sets the Switch state
                // again afterwards. The render loop starts last, after the canvas has its size.
                WriteLiteral(@" activeTrack = stream.getVideoTracks()[0];
            //$(""#camLabel"").text(activeTrack.label || ""(unbekannt)"");

            const caps = activeTrack.getCapabilities?.();
            if (caps?.focusMode?.includes(""continuous"")) {
                await activeTrack.applyConstraints({ advanced: [{ focusMode: ""continuous"" }] });
            }
            if (caps?.exposureMode?.includes(""continuous"")) {
                await activeTrack.applyConstraints({ advanced: [{ exposureMode: ""continuous"" }] });
            }

            // Buttons aktivieren
            $(""#btnSwitch"").prop(""disabled"", devices.length <= 1);
            $(""#btnSnap"").prop(""disabled"", false);

            resizeCanvasToContainer();

            // Render-Loop
            drawLoop();
        }

        async function switchCamera() {
            if (!devices.length) return;
            currentDeviceIndex = (currentDeviceIndex + 1) % devices.length;
            const d = devices[currentDeviceIndex];
            setS");
                // switchCamera cycles through devices and wraps around: with 3 devices, index 2
                // goes to 0. getA4FrameRect example: on a 1000×800 canvas the margin is
                // round(800×0.06)=48, leaving 904×704. That space is wider than A4, so h=704 and
                // w=round(704×0.7071)=498, and the frame is centred at x=251, y=48.
                WriteLiteral(@"tatus(`Wechsle zu Kamera: ${d.label || d.deviceId} ...`);
            await startCameraByDeviceId(d.deviceId);
            setStatus(""Kamera aktiv"", ""ok"");
        }

        // =========================
        // A4-Rahmen berechnen (im Canvas)
        // =========================
        function getA4FrameRect(cw, ch) {
            // Wir wollen ein Rechteck mit A4_ASPECT (W/H) maximal groß innerhalb des Canvas
            // und mit etwas Rand.
            const margin = Math.round(Math.min(cw, ch) * 0.06); // 6% Rand
            const maxW = cw - 2 * margin;
            const maxH = ch - 2 * margin;

            // Fit by comparing available aspect
            const availAspect = maxW / maxH;
            let w, h;
            if (availAspect > A4_ASPECT) {
                // zu breit -> Höhe voll, Breite nach Aspect
                h = maxH;
                w = Math.round(h * A4_ASPECT);
            } else {
                // zu hoch -> Breite voll, Höhe nach Aspect
            ");
                // drawA4Overlay strokes the frame at least 3 pixels wide (5 on a 1000×800 canvas).
                // It darkens only the outside, because the even-odd fill of two nested rectangles
                // leaves the inner one clear. save and restore keep these styles out of the next
                // frame's drawImage.
                WriteLiteral(@"    w = maxW;
                h = Math.round(w / A4_ASPECT);
            }

            const x = Math.round((cw - w) / 2);
            const y = Math.round((ch - h) / 2);
            return { x, y, w, h };
        }

        function drawA4Overlay(rect) {
            ctx.save();
            ctx.lineWidth = Math.max(3, Math.round(Math.min(canvas.width, canvas.height) * 0.006));
            ctx.strokeStyle = ""red"";
            ctx.strokeRect(rect.x, rect.y, rect.w, rect.h);

            // Optional: leicht abdunkeln außerhalb (Scan-Fokus)
            ctx.fillStyle = ""rgba(0,0,0,0.25)"";
            ctx.beginPath();
            ctx.rect(0, 0, canvas.width, canvas.height);
            ctx.rect(rect.x, rect.y, rect.w, rect.h);
            ctx.fill(""evenodd"");

            ctx.restore();
        }

        // =========================
        // Pixel-Manipulation (Hook)
        // =========================
        /**
         * Manipuliere Pixel in ImageData.
         * data ist ein ");
                // manipulatePixels changes RGB in place and leaves alpha alone. With highContrast
                // on (contrast 2, brightness 5), a channel of 100 becomes (100−128)×2+128+5 = 77,
                // and 200 becomes 277, clamped to 255. With it off, the factors leave pixels
                // unchanged.
                WriteLiteral(@"Uint8ClampedArray mit RGBA pro Pixel.
         * Hier ein Beispiel: simple Kontrast-/Helligkeitsanpassung und optional ""Grayscale"".
         */
        function manipulatePixels(imageData) {
            const data = imageData.data;

            // Beispiel-Parameter
            var brightness = 0;   // -255 .. +255
            var contrast = 1.0;  // 0.0 .. 3.0 (1.0 = unverändert)
            if (highContrast) {
                brightness = 5;
                contrast = 2.0;
            }
            const toGrayscale = false;

            for (let i = 0; i < data.length; i += 4) {
                let r = data[i], g = data[i + 1], b = data[i + 2];

                // optional: Graustufen
                if (toGrayscale) {
                    const y = 0.2126 * r + 0.7152 * g + 0.0722 * b;
                    r = g = b = y;
                }

                // Kontrast & Helligkeit (simple)
                r = (r - 128) * contrast + 128 + brightness;
                g = (g - 128) * c");
                // drawLoop re-queues itself until the video reports dimensions, then draws a cover
                // crop. For a 1000×800 canvas and 1920×1080 video, scale = max(0.521, 0.741) =
                // 0.741, so the source window is 1350×1080 starting at x=285, y=0. The preview
                // never runs manipulatePixels.
                WriteLiteral(@"ontrast + 128 + brightness;
                b = (b - 128) * contrast + 128 + brightness;

                // clamp
                data[i] = Math.max(0, Math.min(255, r));
                data[i + 1] = Math.max(0, Math.min(255, g));
                data[i + 2] = Math.max(0, Math.min(255, b));
                // alpha bleibt
            }

            return imageData;
        }

        // =========================
        // Render-Loop: Video -> Canvas + Overlay
        // =========================
        function drawLoop() {
            const v = $video[0];
            if (!v.videoWidth || !v.videoHeight) {
                rafId = requestAnimationFrame(drawLoop);
                return;
            }

            // Zeichne Video passend ins Canvas (cover), damit es den Canvas voll ausfüllt
            const cw = canvas.width, ch = canvas.height;
            const vw = v.videoWidth, vh = v.videoHeight;

            const scale = Math.max(cw / vw, ch / vh);
            const sw");
                // Each frame stores its request id so stopStream can cancel the loop.
                // captureA4Region does nothing until the video has dimensions. It recomputes the
                // frame from the current canvas size, so the crop matches what is on screen.
                WriteLiteral(@" = Math.round(cw / scale);
            const sh = Math.round(ch / scale);
            const sx = Math.round((vw - sw) / 2);
            const sy = Math.round((vh - sh) / 2);

            ctx.drawImage(v, sx, sy, sw, sh, 0, 0, cw, ch);

            // Overlay A4 Rahmen
            const rect = getA4FrameRect(cw, ch);
            drawA4Overlay(rect);

            rafId = requestAnimationFrame(drawLoop);
        }

        // =========================
        // Snapshot: Bereich im roten Rahmen speichern
        // =========================
        async function captureA4Region() {
            const v = $video[0];
            if (!v.videoWidth || !v.videoHeight) return;

            // A4-Rect in Preview-Canvas-Koordinaten
            const rectCanvas = getA4FrameRect(canvas.width, canvas.height);

            // Wir zeichnen das Video im drawLoop als ""cover"" in den Preview-Canvas:
            // scale = max(cw/vw, ch/vh)
            const cw = canvas.width, ch = canvas.height;
     ");
                // This repeats the cover maths of drawLoop without rounding, then maps the frame
                // into video pixels. In the example, frame 251,48 at 498×704 becomes a crop of
                // 672.3×950.4 at 623.85,64.8. The output canvas is 672×950, so the capture keeps
                // the video's resolution.
                WriteLiteral(@"       const vw = v.videoWidth, vh = v.videoHeight;

            const scale = Math.max(cw / vw, ch / vh);
            const sw = cw / scale;  // sichtbarer Ausschnitt aus Video (in Video-Pixeln)
            const sh = ch / scale;
            const sx = (vw - sw) / 2;
            const sy = (vh - sh) / 2;

            // rectCanvas (Canvas-Pixel) -> Video-Pixel
            const cropX = sx + (rectCanvas.x / cw) * sw;
            const cropY = sy + (rectCanvas.y / ch) * sh;
            const cropW = (rectCanvas.w / cw) * sw;
            const cropH = (rectCanvas.h / ch) * sh;

            // Zielauflösung: nimm die echte Crop-Größe (oder skaliere hoch)
            const outW = Math.round(cropW);
            const outH = Math.round(cropH);

            const off = document.createElement(""canvas"");
            off.width = outW;
            off.height = outH;
            const octx = off.getContext(""2d"", { willReadFrequently: true });

            // Qualität fürs Skalieren (falls drawImage");
                // The crop is drawn from the video itself, not from the preview canvas, so the red
                // frame and shading never appear in a page. Each page is stored as a JPEG blob at
                // quality 0.8 plus a 0.75-quality data URL for its thumbnail.
                WriteLiteral(@" doch skaliert)
            octx.imageSmoothingEnabled = true;
            octx.imageSmoothingQuality = ""high"";

            // Direkt aus dem VIDEO croppen (native Auflösung)
            octx.drawImage(v, cropX, cropY, cropW, cropH, 0, 0, outW, outH);

            // Pixel-Manipulation (optional) – erstmal AUS lassen zum Test!
             let imgData = octx.getImageData(0, 0, off.width, off.height);
             imgData = manipulatePixels(imgData);
             octx.putImageData(imgData, 0, 0);

            // JPEG Qualität hoch
            const mime = ""image/jpeg"";
            const quality = 0.80;

            const blob = await new Promise(resolve => off.toBlob(resolve, mime, quality));

            const thumbDataUrl = off.toDataURL(""image/jpeg"", 0.75);
            pages.push({ blob, mime, w: off.width, h: off.height, thumbDataUrl });

            updateCount();
            renderThumbs();
        }

        // =========================
        // Upload: Array an Server sende");
                // uploadPages returns at once when there are no pages. Every blob goes under the
                // same field name, pages, as page-001.jpg, page-002.jpg and so on in capture
                // order, followed by a meta JSON field. A non-2xx response is thrown into the
                // catch block, and pages is left intact.
                WriteLiteral(@"n (POST)
        // =========================
        async function uploadPages() {
            if (!pages.length) return;

            setStatus(""Sende Seiten ..."");

            // Variante A (empfohlen): multipart/form-data mit Files
            const form = new FormData();
            pages.forEach((p, i) => {
                form.append(""pages"", p.blob, `page-${String(i + 1).padStart(3, ""0"")}.jpg`);
            });

            // optional: Metadaten
            form.append(""meta"", JSON.stringify({
                count: pages.length,
                createdAt: new Date().toISOString(),
                a4Aspect: A4_ASPECT
            }));

            try {
                const res = await fetch(UPLOAD_URL, { method: ""POST"", body: form });
                if (!res.ok) throw new Error(`HTTP ${res.status}`);
                const text = await res.text().catch(() => """");
                setStatus(""Upload erfolgreich"" + (text ? `: ${text}` : """"), ""ok"");

                document.l");
                WriteLiteral("ocation.href = \'");
                // On success the browser goes to the workspace index for the same id and dir.
                Write(Url.Action("Index", "Workspace", new {id = id, dir = dir}));
                // start() opens the default rear camera before listing devices, because labels and
                // ids are usually withheld until permission is granted.
                WriteLiteral("\';\r\n            } catch (e) {\r\n                console.error(e);\r\n                setStatus(\"Upload fehlgeschlagen: \" + e.message, \"err\");\r\n            }\r\n        }\r\n\r\n        // =========================\r\n        // Events / Init\r\n        // =========================\r\n        async function start() {\r\n            if (!navigator.mediaDevices?.getUserMedia) {\r\n                setStatus(\"getUserMedia wird nicht unterstützt.\", \"err\");\r\n                return;\r\n            }\r\n\r\n            setStatus(\"Berechtigung anfragen ...\");\r\n            try {\r\n                // Start einmal \"default\", dann Devices listen (Labels erst nach Permission)\r\n                await startCameraByDeviceId(null);\r\n                await listCameras();\r\n\r\n                // Setze currentDeviceIndex passend zur aktuell aktiven Track-ID, wenn möglich\r\n                const track = stream.getVideoTracks()[0];\r\n                const settings = track.getSettings?.() || {};\r\n                const activeId = settings.deviceId;\r\n                ");
                // currentDeviceIndex is aligned with the active track's device, so the first
                // Switch moves to a different camera; if nothing matches, it stays 0. Start is
                // disabled only after success, so a failed start can be retried.
                WriteLiteral(@"const idx = devices.findIndex(d => d.deviceId === activeId);
                if (idx >= 0) currentDeviceIndex = idx;

                $(""#btnSwitch"").prop(""disabled"", devices.length <= 1);
                $(""#btnStart"").prop(""disabled"", true);
                $(""#btnSnap"").prop(""disabled"", false);

                setStatus(""Kamera aktiv"", ""ok"");
            } catch (e) {
                console.error(e);
                setStatus(""Kamera-Start fehlgeschlagen: "" + e.message, ""err"");
            }
        }

        // Button wiring
        $(""#btnStart"").on(""click"", start);
        $(""#btnSwitch"").on(""click"", async () => {
            try { await switchCamera(); }
            catch (e) { setStatus(""Kamerawechsel fehlgeschlagen: "" + e.message, ""err""); }
        });
        $(""#btnSnap"").on(""click"", () => captureA4Region());
        $(""#btnUpload"").on(""click"", () => uploadPages());
        $(""#btnClear"").on(""click"", () => {
            pages.length = 0;
            updateCount();
      ");
                // Clear empties the const array in place. The contrast toggle flips only the flag
                // and the icon, so it affects later captures, not stored pages. Streams are
                // stopped before unload, and the canvas follows window resizes.
                WriteLiteral(@"      renderThumbs();
            setStatus(""Array geleert"", ""ok"");
        });


        $(""#btnContrast"").on(""click"", () => {
            highContrast = !highContrast;

            if (highContrast)
                $(""#btnContrast"").html('<i class=""bi bi-lightbulb-fill""></i>');
            else
                $(""#btnContrast"").html('<i class=""bi bi-lightbulb""></i>');
        });

        // Bei Tab-Wechsel sauber stoppen (optional)
        window.addEventListener(""beforeunload"", () => { stopStream(); });

        window.addEventListener(""resize"", resizeCanvasToContainer);

</script>
");
            }
            );
        }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        /// <summary>
        /// Injected by the view activator; used for the cancel, upload and return URLs.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        /// <summary>
        /// Used here only for Html.Raw on the upload URL.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; } = default!;
    }
}
