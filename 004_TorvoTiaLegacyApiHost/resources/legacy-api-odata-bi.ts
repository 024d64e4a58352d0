// TorvoTia Legasy API v1: read every OData record of one class, page by page, as a BI tool does.
// Usage (Node 18+): npx tsx legacy-api-odata-bi.ts <db> <classId> [baseUrl]
// The caller must be signed in; pass the Host's session cookie in LEGACY_API_COOKIE.

const [db, classId, baseUrl = "http://localhost:5087"] = process.argv.slice(2);
const headers: Record<string, string> = {
  Accept: "application/json;odata.metadata=minimal;IEEE754Compatible=true",
  "OData-MaxVersion": "4.0",
};
if (process.env.LEGACY_API_COOKIE) headers.Cookie = process.env.LEGACY_API_COOKIE;

let next: string | undefined =
  `${baseUrl}/v1/databases/${encodeURIComponent(db)}/odata/classes/${classId}/Records?$top=1000&$count=true`;
let rows = 0;
while (next) {
  const response = await fetch(next, { headers });
  const body = await response.json();
  if (!response.ok) throw new Error(`${response.status} ${body.code}`);
  if (body["@odata.count"] !== undefined) console.log(`count: ${body["@odata.count"]}`);
  for (const record of body.value) console.log(JSON.stringify(record));
  rows += body.value.length;
  next = body["@odata.nextLink"] && baseUrl + body["@odata.nextLink"];
}
console.log(`rows: ${rows}`);
