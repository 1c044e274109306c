const test = require('node:test');
const assert = require('node:assert');
const { allocate } = require('../src/Assets/engine.js');

// A repeatable stand-in for Math.random.
const seeded = seed => () => (seed = seed * 16807 % 2147483647) / 2147483647;

test('the default example balances exactly on the 0.05 grid', () => {
  const result = allocate('10000', '17.65437645');
  assert.strictEqual(result.rows.reduce((sum, row) => sum + row.quantity, 0), 10000);
  assert.ok(result.rows.length <= 8);
  assert.ok(result.rows.every(row => row.quantity >= 1 && row.cents % 5 === 0 && Math.abs(row.cents - 1765.437645) <= 50));
  assert.strictEqual(result.weightedAverage, '17.6543750000');
  assert.strictEqual(result.totalDifference, '-0.01450000');
  assert.strictEqual(result.provenBest, true);
});

test('inputs that cannot balance are infeasible', () => {
  assert.throws(() => allocate('1000', '17.65437645'), /cannot be balanced/);
  // 5 at 0.01 balances at 0.05 in all, which lots priced above 0 cannot reach.
  assert.throws(() => allocate('5', '0.01'), /too low/);
});

test('invalid inputs are rejected with their message', () => {
  for (const quantity of ['', '0', '2.5', '-3', 'ten']) assert.throws(() => allocate(quantity, '1'), /whole number of at least 1/);
  for (const target of ['', '0', '-1', '1.123456789', 'abc']) assert.throws(() => allocate('10', target), /positive number with at most 8 decimals/);
});

test('two splits of one input differ yet balance alike', () => {
  const first = allocate('2500', '3.10', seeded(123456789));
  const second = allocate('2500', '3.10', seeded(987654321));
  assert.notDeepStrictEqual(first.rows, second.rows);
  for (const key of ['weightedAverage', 'totalDifference', 'provenBest']) assert.strictEqual(first[key], second[key]);
});
