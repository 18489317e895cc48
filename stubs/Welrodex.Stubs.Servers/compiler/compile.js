// Stands in for the compiler service's back end: npm's solc (Solidity) and assemblyscript (asc, for Near).
// Usage: node compile.js solidity|assemblyscript, with the request JSON on stdin:
//   solidity:       {"source": "...", "optimize": true}  -> stdout: solc's standard JSON output
//   assemblyscript: {"source": "..."}                    -> stdout: {"wasm": "<base64>"} or {"error": "..."}
const kind = process.argv[2];
let input = "";
for await (const chunk of process.stdin) input += chunk;
const request = JSON.parse(input);

if (kind === "solidity") {
  const { default: solc } = await import("solc");
  const standardInput = {
    language: "Solidity",
    sources: { "contract.sol": { content: request.source } },
    settings: {
      optimizer: { enabled: !!request.optimize, runs: 200 },
      outputSelection: { "*": { "*": ["abi", "evm.bytecode"] } },
    },
  };
  process.stdout.write(solc.compile(JSON.stringify(standardInput)));
} else if (kind === "assemblyscript") {
  const { default: asc } = await import("assemblyscript/asc");
  const result = await asc.compileString({ "contract.ts": request.source }, { optimizeLevel: 3, runtime: "stub" });
  const messages = result.stderr.toString().trim();
  process.stdout.write(JSON.stringify(result.error || !result.binary
    ? { error: messages || String(result.error) }
    : { wasm: Buffer.from(result.binary).toString("base64") }));
} else {
  console.error(`unknown kind: ${kind}`);
  process.exit(2);
}
