using Avalonia.Headless.XUnit;
using CyroBex.Services;
using CyroBex.ViewModels;

namespace CyroBex.Tests;

public class SignInTests
{
	[AvaloniaFact]
	public async Task EmptyFieldsAskForEverything()
	{
		var vm = new LoginWindowViewModel();
		// Empty fields are caught before any call to the server.
		await vm.LoginCommand.ExecuteAsync(null);
		Assert.Equal("Пожалуйста, заполните все поля", vm.ErrorMessage);
	}

	[AvaloniaFact]
	public async Task WrongPasswordShowsTheServersMessage()
	{
		var vm = new LoginWindowViewModel { Email = TestSetup.Email, Password = "wrong" };
		await vm.LoginCommand.ExecuteAsync(null);
		Assert.True(vm.HasError);
		// Contains, since the server's message may carry more text.
		Assert.Contains("Неверный email или пароль", vm.ErrorMessage);
	}

	[AvaloniaFact]
	public async Task RightPasswordStoresTheTokenForTheNextStart()
	{
		string? signedIn = null;
		// The callback receives the signed-in user id, compared with the stored token below.
		var vm = new LoginWindowViewModel(null, id => { signedIn = id; return Task.CompletedTask; })
		{
			Email = TestSetup.Email,
			Password = TestSetup.Password,
		};
		await vm.LoginCommand.ExecuteAsync(null);

		Assert.False(vm.HasError);
		var auth = new AuthService(new WindowsTokenStorage());
		var stored = auth.GetStoredToken();
		Assert.Equal(signedIn, stored!.UserId);
		Assert.True(auth.IsTokenValid(stored));

		// Logging out removes the stored token, so the next start asks to sign in again.
		await auth.LogoutAsync();
		Assert.Null(auth.GetStoredToken());
	}
}
