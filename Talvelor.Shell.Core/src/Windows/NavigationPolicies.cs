/*
 * Enums listing the allowed outcomes for frame media, frame navigation and page navigation.
 */
namespace Talvelor.Shell.Core.Windows;

public enum FrameMedia { Allow, Deny, Ask }

public enum FrameNavigation { Stay, Tell, Ask, External, Link, Block, Allow, Confirm, ConfirmLeaveFrame }

public enum Navigation { Link, Allow, External, Block }
