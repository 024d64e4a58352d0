// TorvoTia Legasy API v1: read-only example for 1C:Enterprise (built-in language, English syntax).
// ReadClassPage("demo", 1) returns the first query page of a class from the local read service.
// The session cookie of a signed-in caller is passed in SessionCookie.

Function ReadClassPage(Database, ClassId, SessionCookie = "", Cursor = Undefined) Export
	Connection = New HTTPConnection("localhost", 5087);
	Request = New HTTPRequest("/v1/databases/" + Database + "/classes/" + Format(ClassId, "NG=0") + "/query");
	Request.Headers.Insert("Content-Type", "application/json");
	If SessionCookie <> "" Then
		Request.Headers.Insert("Cookie", SessionCookie);
	EndIf;
	Body = New Structure("pageSize", 100);
	If Cursor <> Undefined Then
		Body.Insert("cursor", Cursor);
	EndIf;
	Writer = New JSONWriter;
	Writer.SetString();
	WriteJSON(Writer, Body);
	Request.SetBodyFromString(Writer.Close(), TextEncoding.UTF8);
	Response = Connection.Post(Request);
	Reader = New JSONReader;
	Reader.SetString(Response.GetBodyAsString(TextEncoding.UTF8));
	Result = ReadJSON(Reader);
	If Response.StatusCode <> 200 Then
		Raise "Legasy API " + Response.StatusCode + ": " + Result.code;
	EndIf;
	Return Result;
EndFunction
