namespace Talvelor.Shell.Core.Native;

public sealed class SmartBarRow { }
public sealed class SmartBarRowAction { }
public sealed class SmartBarCommand { }
public sealed class SmartBarContext { }
public sealed class SmartBarSuggestion { }
public sealed class SmartBarSelect { }
public sealed class SmartBarPromptGroup { }
public sealed class SmartBarPreview { }
public sealed class SmartBarOptionsField { }
