// TorvoTia Legasy API v1: a small typed client for the local read service.
// Every read needs a signed-in caller (the Host's session cookie), so requests send credentials.
// Errors are problem details: { status, code, retryable, traceId, violations }.

export interface QueryRequest {
  pageSize?: number;
  cursor?: string;
  snapshotRevision?: string;
  fields?: string[];
  orderBy?: { field: string; direction: "asc" | "desc" }[];
  where?: unknown;
  includeRecordIds?: boolean;
  includeTotalCount?: boolean;
}

export interface QueryPage {
  snapshotRevision: string;
  nextCursor?: string | null;
  rows: { values: Record<string, unknown>; id?: number }[];
  totalCount?: number;
}

export class LegacyApiError extends Error {
  constructor(readonly status: number, readonly code: string, readonly retryable: boolean) {
    super(`${status} ${code}`);
  }
}

export class LegacyApiClient {
  constructor(private readonly baseUrl = "http://localhost:5087") {}

  getCapabilities(db: string) {
    return this.get(`/v1/databases/${encodeURIComponent(db)}/capabilities`);
  }

  getClassTree(db: string) {
    return this.get(`/v1/model/databases/${encodeURIComponent(db)}/classes`);
  }

  getClass(db: string, classId: number) {
    return this.get(`/v1/model/databases/${encodeURIComponent(db)}/classes/${classId}`);
  }

  getRecord(db: string, classId: number, recordId: number) {
    return this.get(`/v1/databases/${encodeURIComponent(db)}/classes/${classId}/records/${recordId}`);
  }

  query(db: string, classId: number, request: QueryRequest): Promise<QueryPage> {
    return this.send(`/v1/databases/${encodeURIComponent(db)}/classes/${classId}/query`, {
      method: "POST",
      headers: { "Content-Type": "application/json" },
      body: JSON.stringify(request),
    });
  }

  /** Follows nextCursor until the last page. */
  async *queryPages(db: string, classId: number, request: QueryRequest) {
    let page = await this.query(db, classId, request);
    yield page;
    while (page.nextCursor) {
      page = await this.query(db, classId, { ...request, cursor: page.nextCursor, snapshotRevision: page.snapshotRevision });
      yield page;
    }
  }

  private get(path: string) {
    return this.send(path, { method: "GET" });
  }

  private async send(path: string, init: RequestInit) {
    const response = await fetch(this.baseUrl + path, { ...init, credentials: "include" });
    if (!response.ok) {
      const problem = await response.json().catch(() => ({}));
      throw new LegacyApiError(response.status, problem.code ?? "HTTP_ERROR", problem.retryable ?? false);
    }
    return response.json();
  }
}
