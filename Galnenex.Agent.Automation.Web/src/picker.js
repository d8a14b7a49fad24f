// Element capture, injected into pages by the robot browser picker and the web explorer.
// It defines globalThis.__task1Capture(element): the element described the way a recorded step
// names it (dompath, selector, css, candidates, properties). In the host's 'pick' mode, the default,
// it also arms the page: hovering outlines an element, a click captures it and Escape cancels; the
// host's send(message) gets {type: 'picker:result', element, geometry} or {type: 'picker:cancel'},
// and stop() disarms the page. Any other mode ('explore') only needs the capture.
(() => {
  const host = globalThis.__task1PickerHost ?? (globalThis.__task1PickerHost = {});
  const HTML = 'http://www.w3.org/1999/xhtml';
  const TEST_IDS = ['data-testid', 'data-test', 'data-test-id', 'data-qa', 'data-cy'];
  // Properties that say which element it is; the others say what it shows or holds.
  const IDENTIFYING = ['tag', 'id', 'name', ...TEST_IDS, 'type', 'role', 'aria-label', 'placeholder', 'title', 'alt'];

  const clean = (text, max) => (text ?? '').replace(/\s+/g, ' ').trim().slice(0, max);
  const literal = (text) => (!text.includes("'") ? `'${text}'` : !text.includes('"') ? `"${text}"` : `concat('${text.split("'").join(`', "'", '`)}')`);
  const count = (xpath, document) => {
    try {
      return document.evaluate(`count(${xpath})`, document, null, XPathResult.NUMBER_TYPE, null).numberValue;
    } catch {
      return 0;
    }
  };
  const cssCount = (css, root) => {
    try {
      return root.querySelectorAll(css).length;
    } catch {
      return 0;
    }
  };
  // XPath names only HTML elements by their bare name; an SVG or MathML one needs local-name().
  const nameOf = (element) => (element.namespaceURI === HTML ? element.localName : `*[local-name()='${element.localName}']`);

  // The steps from just below `top` (the document when null) down to the element, each indexed
  // among its same-named siblings when it has any.
  const steps = (element, top) => {
    const parts = [];
    for (let node = element; node && node.nodeType === Node.ELEMENT_NODE && node !== top; node = node.parentElement) {
      const same = node.parentElement ? [...node.parentElement.children].filter((child) => child.localName === node.localName) : [node];
      parts.unshift(same.length > 1 ? `${nameOf(node)}[${same.indexOf(node) + 1}]` : nameOf(node));
    }
    return '/' + parts.join('/');
  };

  // Playwright's CSS goes into open shadow roots, so this path also names an element inside one.
  const cssPath = (element) => {
    const parts = [];
    for (let node = element; node && node.nodeType === Node.ELEMENT_NODE; ) {
      const root = node.getRootNode();
      if (node.id && cssCount(`#${CSS.escape(node.id)}`, root) === 1) {
        parts.unshift(`#${CSS.escape(node.id)}`);
        // A unique id of the document itself is where the path can start.
        if (root === node.ownerDocument) break;
      } else {
        const same = node.parentElement ? [...node.parentElement.children].filter((child) => child.localName === node.localName) : [];
        parts.unshift(same.length > 1 ? `${node.localName}:nth-of-type(${same.indexOf(node) + 1})` : node.localName);
      }
      node = node.parentElement ?? root.host ?? null;
    }
    return parts.join(' > ');
  };

  // Every way to name the element by XPath, steadiest first; the path from the root comes last and
  // is always unique.
  const xpaths = (element) => {
    const document = element.ownerDocument;
    const name = nameOf(element);
    const found = [];
    const add = (by, target) => found.push({ by, target, unique: count(target, document) === 1 });
    for (const [attribute, by] of [['id', 'id'], ['name', 'name'], ...TEST_IDS.map((id) => [id, 'testid']), ['aria-label', 'label'], ['placeholder', 'placeholder'], ['title', 'title'], ['alt', 'alt']]) {
      const value = element.getAttribute(attribute);
      if (value) add(by, `//${name}[@${attribute}=${literal(value)}]`);
    }
    const text = clean(element.textContent, 60);
    if (text && text.length <= 50) add('text', `//${name}[normalize-space()=${literal(text)}]`);
    for (let parent = element.parentElement; parent; parent = parent.parentElement) {
      if (parent.id && count(`//*[@id=${literal(parent.id)}]`, document) === 1) {
        add('xpath', `//${nameOf(parent)}[@id=${literal(parent.id)}]${steps(element, parent)}`);
        break;
      }
    }
    found.push({ by: 'xpath', target: steps(element, null), unique: true });
    return found;
  };

  // In the shape of a self-healing step's --properties: "match" and "other" objects.
  const propertiesOf = (element) => {
    const properties = { match: {}, other: {} };
    const put = (name, value) => {
      if (value) properties[IDENTIFYING.includes(name) ? 'match' : 'other'][name] = value;
    };
    put('tag', element.localName);
    for (const attribute of element.attributes) {
      if (attribute.name !== 'style' && !attribute.name.startsWith('on')) put(attribute.name, clean(attribute.value, 200));
    }
    put('text', clean(element.innerText ?? element.textContent, 100));
    if (typeof element.value === 'string' && element.type !== 'password') put('value', clean(element.value, 100));
    return properties;
  };

  globalThis.__task1Capture = (element) => {
    const document = element.ownerDocument;
    const css = cssPath(element);
    const captured = {
      tag: element.localName,
      text: clean(element.innerText ?? element.textContent, 80),
      css,
      selector: css,
      url: location.href,
      title: document.title,
      properties: propertiesOf(element),
    };
    // XPath does not reach into a shadow root: there the CSS path is all there is.
    if (element.getRootNode() !== document) {
      captured.candidates = [{ by: 'css', target: css, unique: true }];
      return captured;
    }
    const candidates = xpaths(element);
    candidates.push({ by: 'css', target: css, unique: cssCount(css, document) === 1 });
    captured.dompath = candidates.find((candidate) => candidate.unique).target;
    captured.candidates = candidates.filter((candidate) => candidate.target !== captured.dompath);
    return captured;
  };

  if ((host.mode ?? 'pick') !== 'pick') return;

  // A page armed again (a second pick) drops the first arming's listeners and outline.
  globalThis.__task1PickerDisarm?.();

  const outline = document.createElement('div');
  outline.style.cssText = 'position:fixed;display:none;pointer-events:none;z-index:2147483647;border:2px solid #2563eb;background:rgba(37,99,235,.12);border-radius:2px';
  document.documentElement.append(outline);

  let hovered = null;
  const targetOf = (event) => {
    const target = event.composedPath?.()[0] ?? event.target;
    return target?.nodeType === Node.ELEMENT_NODE ? target : target?.parentElement ?? null;
  };
  const swallow = (event) => {
    event.preventDefault();
    event.stopPropagation();
    event.stopImmediatePropagation();
  };
  const onMove = (event) => {
    const element = targetOf(event);
    if (!element || element === outline) return;
    hovered = element;
    const box = element.getBoundingClientRect();
    Object.assign(outline.style, { display: 'block', left: `${box.left}px`, top: `${box.top}px`, width: `${box.width}px`, height: `${box.height}px` });
  };
  let disarm = () => {};
  // The page never sees the click that picks: it would follow the link or press the button.
  const onClick = (event) => {
    swallow(event);
    const element = targetOf(event) ?? hovered;
    if (!element) return;
    const box = element.getBoundingClientRect();
    const message = {
      type: 'picker:result',
      element: globalThis.__task1Capture(element),
      geometry: { viewport: { width: innerWidth, height: innerHeight }, rect: { x: box.x, y: box.y, width: box.width, height: box.height } },
    };
    // Disarmed first, so the outline is gone from the screenshot the host takes next.
    disarm();
    host.send?.(message);
  };
  const onKey = (event) => {
    if (event.key !== 'Escape') return;
    swallow(event);
    disarm();
    host.send?.({ type: 'picker:cancel' });
  };
  const listeners = [
    ['mousemove', onMove], ['mouseover', onMove], ['click', onClick], ['keydown', onKey],
    ['pointerdown', swallow], ['mousedown', swallow], ['pointerup', swallow], ['mouseup', swallow], ['dblclick', swallow], ['contextmenu', swallow],
  ];
  disarm = () => {
    for (const [type, listener] of listeners) window.removeEventListener(type, listener, true);
    outline.remove();
    if (globalThis.__task1PickerDisarm === disarm) delete globalThis.__task1PickerDisarm;
  };
  for (const [type, listener] of listeners) window.addEventListener(type, listener, true);
  globalThis.__task1PickerDisarm = disarm;
  host.stop = disarm;
})();
