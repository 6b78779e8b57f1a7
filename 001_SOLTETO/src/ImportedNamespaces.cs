// Namespaces that AtomsManager.cs imports; nothing in them is used yet.
namespace Globals { }

namespace Parser { }
