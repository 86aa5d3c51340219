// Stands in for the drawing view page (viewer.html and its renderer), which is not in this repository.
// open() fetches the document and reads its page count and first page size from the PDF; save() and the
// exports PUT the document's bytes back; getModel() and savePlan() answer an empty model and plan. Every
// other function the shell probes for or calls is offered by name and only records the call, as
// "[drawing view] name(arguments as JSON)" on standard error.
(function () {
  var allelin = window.allelin = {};
  var doc = null;
  var name = '';

  function post(message) { window.chrome.webview.postMessage(message); }

  function args(list) { return window.__json(Array.prototype.slice.call(list)).slice(1, -1); }

  // Page objects in the file; where they sit in compressed object streams, the page tree's count.
  function pdfInfo(text) {
    var count = (text.match(/\/Type\s*\/Page(?![A-Za-z])/g) || []).length;
    var tree = /\/Type\s*\/Pages\b[^>]*?\/Count\s+(\d+)/.exec(text);
    if (count === 0 && tree) count = +tree[1];
    var box = /\/MediaBox\s*\[\s*(-?[\d.]+)\s+(-?[\d.]+)\s+(-?[\d.]+)\s+(-?[\d.]+)\s*\]/.exec(text);
    return { count: count, width: box ? box[3] - box[1] : 612, height: box ? box[4] - box[2] : 792 };
  }

  function put(url, kind) {
    if (!doc) return Promise.reject(new Error('No document is open.'));
    return fetch(url, { method: 'PUT', body: doc.bytes, headers: { 'Content-Type': 'application/pdf' } })
      .then(function (r) {
        if (r.ok) return true;
        return r.text().then(function (text) {
          post({ type: 'saveFailed', status: r.status, message: kind || text || r.statusText });
          return false;
        });
      });
  }

  function exporter(kind) {
    return function () {
      return put(doc && doc.url + '?export', 'export').then(function (ok) {
        if (ok) post({ type: 'exported', bytes: doc.bytes.length, kind: kind });
      });
    };
  }

  allelin.open = function (url) {
    return fetch(url).then(function (r) {
      if (!r.ok) throw new Error('The document could not be read (' + r.status + ' ' + r.statusText + ').');
      return r.arrayBuffer();
    }).then(function (bytes) {
      var info = pdfInfo(__shell.latin1(bytes));
      doc = { url: url, bytes: bytes, count: info.count, width: info.width, height: info.height };
      __shell.show(name, info.count);
      post({ type: 'page', index: 0, count: info.count, width: info.width, height: info.height });
    });
  };

  allelin.setDocumentName = function (text) {
    name = String(text);
    __shell.show(name, doc ? doc.count : 0);
  };

  allelin.save = function () {
    return put(doc && doc.url).then(function (ok) {
      if (ok) post({ type: 'saved', bytes: doc.bytes.length, ms: 0, dirty: false });
    });
  };

  allelin.exportFlattened = exporter('flattened');
  allelin.exportSummary = exporter('summary');

  // No revision: the page keeps no history of changes, so the shell always reads the whole model.
  allelin.getModel = function () {
    var pages = [];
    for (var i = 0; doc && i < doc.count; i++) pages.push({ index: i, width: doc.width, height: doc.height });
    return JSON.stringify({ markups: [], pages: pages, labels: [], columns: [] });
  };

  allelin.savePlan = function () { return { signed: false, mode: 'incremental', reasons: [] }; };

  [
  'addRevision', 'addViewport', 'applyDetectedRevisions', 'applyEdits', 'applyPenFavourite', 'arrange',
  'autoLink', 'autosizeText', 'batch.applyDetectedRevisions', 'batch.beginSummary', 'batch.cancel',
  'batch.checkSet', 'batch.compareSets', 'batch.detectRevisions', 'batch.entry', 'batch.finishSummary',
  'batch.forget', 'batch.resubmittalReport', 'batch.runAll', 'batch.sealVerification', 'batch.totals',
  'batch.transmittal', 'bench', 'bookmarkForMarkup', 'bookmarkHere', 'calibrateFrom', 'cancelSearch',
  'checkFormula', 'clearSearch', 'clientCopy.export', 'clientCopy.summary', 'combine.cancel', 'combine.run',
  'compare.cancelDiff', 'compare.close', 'compare.cloud', 'compare.open', 'compare.removeClouds',
  'compare.setPage', 'cropMargins', 'cropPages', 'cutOut', 'deletePages', 'deleteSelection',
  'detectRevisions', 'detectSheetLabels', 'detectSheetNumbers', 'digitalSignatures.canSign',
  'digitalSignatures.sign', 'drafting.prefs', 'drafting.toggle', 'duplicateSelection', 'ensureLabels',
  'exportDxf', 'exportForPrint', 'exportFormData', 'exportMarkups', 'exportTakeoff', 'exportToolSet',
  'exportXlsx', 'extractPages', 'fit', 'fitWidth', 'flatten', 'flattenForm', 'forgetSearchIndex',
  'getLayers', 'getModelDelta', 'goTo', 'goToHit', 'goToOutline', 'headers.apply', 'headers.preview',
  'headers.remove', 'highlightHits', 'history.events', 'history.lastRevisionTime', 'history.showChanges',
  'importFormData', 'importMarkups', 'importRevuProfile', 'importToolSet', 'insertBlankPage',
  'insertImagePages', 'insertLegend', 'insertPages', 'insertRevisionSchedule', 'insertSheetLike', 'keepFit',
  'layers.add', 'links.add', 'markupTextSelection', 'matchSheets', 'mcp.apply', 'mcp.call', 'mcp.cancel',
  'mcp.discard', 'mcp.plan', 'mcp.prompt', 'mcp.prompts', 'mcp.tools', 'model.reorder', 'movePages',
  'ocr.candidates', 'ocr.embed', 'ocr.sidecar', 'optimize.cancel', 'optimize.run', 'optimize.write',
  'outline', 'outlineTree', 'overlayPages.cancel', 'overlayPages.preview', 'overlayPages.release',
  'overlayPages.render', 'overlayPages.sourceImage', 'pageFrames', 'paperSizes', 'pdfStampEntry',
  'pdfa.cancel', 'pdfa.run', 'pdfa.write', 'photos.add', 'photos.cancelDropped', 'photos.caption',
  'photos.fileName', 'photos.full', 'photos.list', 'photos.move', 'photos.prepare', 'photos.remove',
  'photos.setCaption', 'photos.takeDropped', 'photos.thumb', 'pickOrthoAngle', 'placed.place',
  'placed.probe', 'presentation.start', 'presentation.stop', 'presetFrom', 'printPageImage', 'printPreview',
  'printProgress', 'prioritizeThumbnails', 'projectTools.remove', 'projectTools.share', 'rasterize.cancel',
  'rasterize.pickRegion', 'rasterize.plan', 'rasterize.run', 'rasterize.sheets', 'rasterize.write',
  'redact.apply', 'redact.embeddedFiles', 'redact.markSearch', 'redact.markText', 'redact.searches', 'redo',
  'refreshLegend', 'regionLabels.apply', 'regionLabels.pick', 'regionLabels.preview', 'regionLabels.read',
  'removeViewports', 'renumber', 'replaceInMarkups', 'requestThumbnails', 'resetOrthoAngle',
  'resetToolStyle', 'resizePages', 'restamp', 'reveal', 'revisions', 'rotatePages', 'ruler.constrain',
  'ruler.toggle', 'sameSizeSheets', 'seal.appendVerification', 'seal.apply', 'seal.pictureFromPdf',
  'seal.resolveStatement', 'search', 'searchSet', 'select', 'selectionGeometry', 'sequence.attach',
  'sequence.list', 'sequence.members', 'sequence.set', 'setAuthor', 'setAutosave', 'setCheck.export',
  'setCheck.run', 'setCheck.setIgnored', 'setCheck.show', 'setColumns', 'setDefaultDepth', 'setDefaultScale',
  'setEditingOptions', 'setEraser', 'setFillGap', 'setHighlighter', 'setInvertDrawing', 'setLayerVisible',
  'setMarkupsVisible', 'setOrtho', 'setOrthoAngle', 'setOrthoStep', 'setOutline', 'setPageLabel',
  'setPenOptions', 'setPresenceVisible', 'setReadOnly', 'setScale', 'setScaleAll', 'setScaleSameSize',
  'setShellCapabilities', 'setSnap', 'setStageInsets', 'setStyle', 'setTagRevision', 'setTool',
  'setTouchPlacing', 'setViewSync', 'setWheelMode', 'sheetBookmarks', 'sheetCorner', 'sheetImages.cancel',
  'sheetImages.plan', 'sheetImages.run', 'sheetIndex.apply', 'sheetIndex.detect', 'siteItem.cancel',
  'siteItem.create', 'siteReport.defaults', 'siteReport.export', 'slipSheet', 'spaces.add', 'spaces.addMany',
  'spaces.copyToAll', 'spaces.fromRooms', 'split.cancel', 'split.plan', 'split.run', 'stampLibrary',
  'stampToSheets', 'standards.set', 'stencils.fromSelection', 'stencils.setMine', 'stencils.setRecent',
  'stencils.showPicker', 'sync.connect', 'sync.disconnect', 'sync.documents', 'sync.pullVersion',
  'sync.redeem', 'sync.upload', 'tips.show', 'tips.wait', 'toolStyleFrom', 'totals', 'trace.add',
  'trace.copySheet', 'trace.copyTo', 'trace.exportSheet', 'trace.merge', 'trace.mergePlan', 'trace.pages',
  'trace.pasteSheet', 'trace.reorder', 'undo', 'unflatten', 'viewsync.announce', 'viewsync.current',
  'viewsync.enableMirror', 'viewsync.follow', 'viewsync.receive', 'viewsync.seed', 'viewsync.seedData',
  'viewsync.setRole', 'viewsync.snapshot', 'visualSearch.cancel', 'visualSearch.last',
  'visualSearch.markForRedaction', 'visualSearch.pick', 'visualSearch.placeCounts', 'visualSearch.run',
  'zoomBy', 'zoomTo'
  ].forEach(function (fn) {
    var parts = fn.split('.');
    var owner = allelin;
    for (var i = 0; i < parts.length - 1; i++) owner = owner[parts[i]] = owner[parts[i]] || {};
    owner[parts[parts.length - 1]] = function () { __shell.log('[drawing view] ' + fn + '(' + args(arguments) + ')'); };
  });

  setTimeout(function () { post({ type: 'ready' }); }, 0);
})();
