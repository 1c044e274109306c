// The rules of Lot & Balance, with no DOM. Prices and totals are BigInt counts of 0.00000001, so all
// arithmetic is exact.
const UNIT = 100000000n;
const CENT = 1000000n;
const GRID = 5000000n;
const BAND = 50000000n;

// A BigInt count of 10^-places as a decimal string.
function decimal(value, places) {
  const digits = (value < 0n ? -value : value).toString().padStart(places + 1, '0');
  return (value < 0n ? '-' : '') + digits.slice(0, -places) + '.' + digits.slice(-places);
}

// A row's amount in cents.
const amount = row => BigInt(row.quantity) * BigInt(row.cents);

function parseInput(quantityText, targetText) {
  const quantity = String(quantityText).trim();
  const target = String(targetText).trim();
  if (!/^\d+$/.test(quantity) || !Number.isSafeInteger(+quantity) || +quantity < 1)
    throw new Error('Enter the quantity as a whole number of at least 1.');
  const match = /^(\d+)(?:\.(\d{1,8}))?$/.exec(target);
  const price = match ? BigInt(match[1]) * UNIT + BigInt((match[2] || '').padEnd(8, '0')) : 0n;
  if (price <= 0n) throw new Error('Enter the target unit price as a positive number with at most 8 decimals.');
  return { quantity: +quantity, target, price };
}

// Splits the quantity into lots of grid steps k (price k x 0.05) whose total is best steps.
// Each lot gets one unit; two lots at k0 and k0 + 1, the steps just below and above the average,
// take up the rest, so that the others can lie anywhere in the band at random.
function splitLots(quantity, best, price, random) {
  const k0 = best / BigInt(quantity);
  const remainder = Number(best - k0 * BigInt(quantity));
  const lowest = price > BAND ? (price - BAND + GRID - 1n) / GRID : 1n;
  const low = Number(lowest - k0);
  const high = Number((price + BAND) / GRID - k0);
  const count = Math.min(quantity, 2 + Math.floor(random() * 7));
  for (let attempt = 0; attempt < 100 && count > 1; attempt++) {
    const lots = [{ offset: 0, quantity: 1 }, { offset: 1, quantity: 1 }];
    let spare = quantity - count;
    let need = remainder - 1;
    while (lots.length < count) {
      // The band holds at least ten steps, so each lot finds a price of its own.
      const lot = { offset: 0, quantity: 1 };
      while (lots.some(other => other.offset === lot.offset)) lot.offset = low + Math.floor(random() * (high - low + 1));
      const extra = Math.floor(random() * spare / count / (1 + attempt));
      lot.quantity += extra;
      spare -= extra;
      need -= lot.offset * lot.quantity;
      lots.push(lot);
    }
    if (need < 0 || need > spare) continue;
    lots[1].quantity += need;
    lots[0].quantity += spare - need;
    for (let i = lots.length - 1; i > 0; i--) {
      const j = Math.floor(random() * (i + 1));
      [lots[i], lots[j]] = [lots[j], lots[i]];
    }
    return lots.map(lot => ({ steps: k0 + BigInt(lot.offset), quantity: lot.quantity }));
  }
  const lots = [{ steps: k0, quantity: quantity - remainder }, { steps: k0 + 1n, quantity: remainder }];
  return lots.filter(lot => lot.quantity > 0);
}

// A random split of the input whose total is the multiple of 0.05 nearest to quantity x target,
// or an error when that total does not balance.
function allocate(quantityText, targetText, random = Math.random) {
  const { quantity, target, price } = parseInput(quantityText, targetText);
  const size = BigInt(quantity);
  const exact = size * price;
  const best = (exact + GRID / 2n) / GRID;
  const bestTotal = best * GRID;
  const average = total => decimal((total * 200n + size) / (2n * size), 10);
  const gap = bestTotal - exact;
  // Balanced: the average is within 0.000005 of the target, so the total within 500 x quantity.
  if ((gap < 0n ? -gap : gap) > 500n * size)
    throw new Error(`${quantity} at ${target} cannot be balanced on the 0.05 grid: the nearest total, ` +
      `${decimal(bestTotal / CENT, 2)}, averages ${average(bestTotal)}, more than 0.000005 from the target.`);
  if (best < size) throw new Error(`${target} is too low to split into lots priced above 0 on the 0.05 grid.`);
  const rows = splitLots(quantity, best, price, random).map((lot, index) =>
    ({ lot: index + 1, quantity: lot.quantity, cents: Number(lot.steps * GRID / CENT) }));
  const total = rows.reduce((sum, row) => sum + amount(row), 0n) * CENT;
  return {
    quantity, target, rows,
    weightedAverage: average(total),
    totalDifference: decimal(total - exact, 8),
    provenBest: total === bestTotal,
  };
}

if (typeof module !== 'undefined') module.exports = { allocate, decimal };
