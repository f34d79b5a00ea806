// Namespaces imported by first-commit files that hold nothing they use.
namespace Silverlight_renroto.Core.Shell { }
namespace Silverlight_renroto.Core.ValueConverters { }
namespace Silverlight_renroto.Messages { }
