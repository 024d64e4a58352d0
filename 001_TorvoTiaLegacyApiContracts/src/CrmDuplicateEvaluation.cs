using System.Collections.Immutable;

namespace TorvoTia.LegacyApi.Contracts;
