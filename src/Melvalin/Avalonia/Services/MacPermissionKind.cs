/*
 * macOS permission kinds numbered from 1; the value 0 names no member.
 */
namespace Melvalin.Avalonia.Services;

enum MacPermissionKind
{
	Microphone = 1,
	ScreenAndSystemAudio = 2,
	Accessibility = 3,
	InputMonitoring = 4,
}
