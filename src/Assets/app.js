// The page. The desktop program reads allocation, generating, markedLots and exportRows.
const STORAGE_KEY = 'lot-and-balance';
const form = document.getElementById('calculator');
const quantityInput = document.getElementById('quantity');
const targetInput = document.getElementById('target');
const errorBox = document.getElementById('error');
const rowsBody = document.getElementById('rows');
const regenerateButton = document.getElementById('regenerate');
const downloadButton = document.getElementById('download');
const copyButton = document.getElementById('copy');
const completion = document.getElementById('completion');

let allocation = null;
let generating = false;
let markedLots = new Set();
let lastRightUp = null;

const cells = row => [row.lot, row.quantity, decimal(BigInt(row.cents), 2), decimal(amount(row), 2)];

function exportRows(separator) {
  const total = allocation.rows.reduce((sum, row) => sum + amount(row), 0n);
  return [
    ['Lot', 'Quantity', 'Unit price', 'Amount'],
    ...allocation.rows.map(cells),
    ['Total', allocation.quantity, '', decimal(total, 2)],
    ['Target unit price', allocation.target],
    ['Weighted average', allocation.weightedAverage],
    ['Total difference', allocation.totalDifference],
  ].map(fields => fields.join(separator)).join('\r\n');
}

// Only a calculated allocation is kept, so a rejected input leaves the kept state as it was.
function save() {
  localStorage.setItem(STORAGE_KEY, JSON.stringify({ allocation, marked: [...markedLots] }));
}

function render() {
  rowsBody.replaceChildren(...(allocation ? allocation.rows : []).map(row => {
    const line = document.createElement('tr');
    line.dataset.lot = row.lot;
    line.classList.toggle('is-marked', markedLots.has(row.lot));
    for (const text of cells(row)) line.insertCell().textContent = text;
    return line;
  }));
  document.getElementById('average').textContent = allocation ? allocation.weightedAverage : '';
  document.getElementById('difference').textContent = allocation ? allocation.totalDifference : '';
  document.getElementById('proven').textContent = allocation ? (allocation.provenBest ? 'Yes' : 'No') : '';
  regenerateButton.disabled = downloadButton.disabled = copyButton.disabled = !allocation;
  completion.hidden = !allocation || markedLots.size < allocation.rows.length;
}

// Runs after a timeout so the page can paint first; a previous split, when given, is not repeated.
function calculate(quantity, target, previous) {
  generating = true;
  setTimeout(() => {
    try {
      let next;
      for (let tries = 0; tries < 20; tries++) {
        next = allocate(quantity, target);
        if (JSON.stringify(next.rows) !== previous) break;
      }
      allocation = next;
      markedLots = new Set();
      errorBox.hidden = true;
      save();
    } catch (error) {
      allocation = null;
      markedLots = new Set();
      errorBox.textContent = error.message;
      errorBox.hidden = false;
    }
    render();
    generating = false;
  }, 20);
}

function mark(lot, marked) {
  if (marked) markedLots.add(lot);
  else markedLots.delete(lot);
  save();
  render();
}

form.addEventListener('submit', event => {
  event.preventDefault();
  calculate(quantityInput.value, targetInput.value);
});
regenerateButton.addEventListener('click', () =>
  calculate(String(allocation.quantity), allocation.target, JSON.stringify(allocation.rows)));

rowsBody.addEventListener('dblclick', event => {
  const line = event.target.closest('tr');
  if (line) mark(+line.dataset.lot, true);
});
// Two right-button mouseups on the same row within 500 ms clear its mark.
rowsBody.addEventListener('mouseup', event => {
  const line = event.target.closest('tr');
  if (event.button !== 2 || !line) return;
  const lot = +line.dataset.lot;
  if (lastRightUp && lastRightUp.lot === lot && event.timeStamp - lastRightUp.time < 500) {
    lastRightUp = null;
    mark(lot, false);
  } else {
    lastRightUp = { lot, time: event.timeStamp };
  }
});
rowsBody.addEventListener('contextmenu', event => event.preventDefault());

downloadButton.addEventListener('click', () => {
  const link = document.createElement('a');
  link.href = URL.createObjectURL(new Blob(['\ufeff' + exportRows(',')], { type: 'text/csv' }));
  link.download = 'lot-and-balance.csv';
  link.click();
});
copyButton.addEventListener('click', async () => {
  await navigator.clipboard.writeText(exportRows('\t'));
  copyButton.textContent = 'Copied ✓';
  setTimeout(() => { copyButton.textContent = 'Copy table'; }, 1800);
});

const kept = JSON.parse(localStorage.getItem(STORAGE_KEY));
if (kept) {
  allocation = kept.allocation;
  markedLots = new Set(kept.marked);
  quantityInput.value = allocation.quantity;
  targetInput.value = allocation.target;
  render();
} else {
  calculate(quantityInput.value, targetInput.value);
}
