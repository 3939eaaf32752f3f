// MathJax settings, read when tex-mml-chtml.js starts. preview.js typesets after each render,
// and only the formulas it marked (class "math"): the rest of the document, and the table of
// contents, are left alone.
window.MathJax = {
  startup: { typeset: false },
  options: {
    ignoreHtmlClass: 'tex2jax-ignore|markdown-body',
    processHtmlClass: 'math',
  },
};
