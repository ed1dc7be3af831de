// Namespaces imported by the MainWindow files; nothing is declared in them.
namespace melnevel.Database { }
namespace melnevel.clase { }
namespace melnevel.Utils { }
namespace melnevel.Properties { }
