using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace GalreTo.Tests
{
    public class PhoneTests : IDisposable
    {
        private const string Ready = " pronto para o servidor";
        private readonly PhoneOverlayForm form;
        private readonly PhoneCanvas canvas;
        private readonly List<string> commands = new List<string>();

        public PhoneTests()
        {
            // The phone is built on a folder with no assets and an empty nick. Commands are
            // captured through CommandRequested rather than sent.
            form = new PhoneOverlayForm(Path.Combine(Path.GetTempPath(), "no-assets"), true, "");
            canvas = TestHome.Get<PhoneCanvas>(form, "phoneCanvas");
            canvas.CommandRequested += commands.Add;
        }

        public void Dispose()
        {
            form.Dispose();
        }

        private T Get<T>(string field)
        {
            return TestHome.Get<T>(canvas, field);
        }

        private string Notice
        {
            get { return Get<Label>("noticeLabel").Text; }
        }

        private void Click(string text)
        {
            TestHome.Click(canvas, text);
        }

        private Control Find(string text)
        {
            return TestHome.Find(canvas, text);
        }

        [Fact]
        public void BankDepositAsksBalanceThenSendsTheAmount()
        {
            Click("BANCO");
            // Opening the bank asks for the balance on its own.
            Assert.Equal("/emeraldbank saldo" + Ready, Notice);
            Get<TextBox>("amountBox").Text = "500";
            Click("DEPOSITAR");
            Assert.Equal("/emeraldbank depositar 500" + Ready, Notice);
            // Bank and phone commands carry "@stay:", while the shortcut commands in the test
            // below carry no prefix.
            Assert.Equal(new[] { "@stay:/emeraldbank saldo", "@stay:/emeraldbank depositar 500" }, commands);
        }

        [Theory]
        [InlineData("", "DEPOSITAR")]
        [InlineData("12a", "SACAR")]
        [InlineData("500", "TRANSFERIR")]
        public void BankRejectsBadInputWithoutSending(string amount, string button)
        {
            Click("BANCO");
            // Clears the balance query raised by opening the bank, so only the rejected action is
            // checked.
            commands.Clear();
            Get<TextBox>("amountBox").Text = amount;
            // Empty and non-digit amounts are refused, and so is TRANSFERIR with only an amount
            // filled in.
            Click(button);
            Assert.Empty(commands);
            Assert.False(Notice.EndsWith(Ready), Notice);
        }

        [Fact]
        public void BankLineUpdatesBalanceAndMalformedLinesChangeNothing()
        {
            canvas.UpdateBankState("@EMERALD_NATIVE_BANK|1500|20");
            // After 1500|20 is taken, a non-numeric value, a missing field and another tag all
            // leave the labels untouched.
            canvas.UpdateBankState("@EMERALD_NATIVE_BANK|abc|5");
            canvas.UpdateBankState("@EMERALD_NATIVE_BANK|99");
            canvas.UpdateBankState("@OTHER|7|7");
            Assert.Equal("R$ 1.500", Get<Label>("balanceLabel").Text);
            Assert.Equal("R$ 20", Get<Label>("cashLabel").Text);
        }

        [Fact]
        public void PhoneEventsFillContactsMessagesAndCalls()
        {
            canvas.UpdatePhoneEvent("@EMERALD_PHONE|ONLINE|Ana,Bia");
            // ONLINE with no list and MSG with no text are ignored.
            canvas.UpdatePhoneEvent("@EMERALD_PHONE|ONLINE");
            canvas.UpdatePhoneEvent("@EMERALD_PHONE|MSG|Ana|oi");
            canvas.UpdatePhoneEvent("@EMERALD_PHONE|MSG|Ana");
            var contacts = Get<ListBox>("contactsList");
            Assert.Equal(new[] { "Ana", "Bia" }, contacts.Items.Cast<string>());
            Assert.Equal(new[] { "Ana: oi" }, Get<ListBox>("messagesList").Items.Cast<string>());

            Click("ZAP");
            contacts.SelectedIndex = 1;
            // ENVIAR with an empty message sends nothing. The "who" below comes from opening ZAP.
            Click("ENVIAR");
            Get<TextBox>("messageBox").Text = "bora pro evento";
            Click("ENVIAR");
            Assert.Equal(new[] { "@stay:/emdphone who", "@stay:/emdphone msg Bia bora pro evento" }, commands);

            // A call with an empty caller shows no call buttons.
            canvas.UpdatePhoneEvent("@EMERALD_PHONE|CALL|");
            Assert.Null(Find("ATENDER"));
            canvas.UpdatePhoneEvent("@EMERALD_PHONE|CALL|Ana");
            Assert.NotNull(Find("RECUSAR"));
            // Answering swaps ATENDER and RECUSAR for ENCERRAR, and END removes it.
            Click("ATENDER");
            Assert.Equal("/emdphone accept" + Ready, Notice);
            Assert.Null(Find("ATENDER"));
            Assert.NotNull(Find("ENCERRAR"));
            canvas.UpdatePhoneEvent("@EMERALD_PHONE|END|Ana");
            Assert.Null(Find("ENCERRAR"));
        }

        [Fact]
        public void ShortcutsRaiseCommandsThatCloseThePhoneAndLinksOpenUrls()
        {
            var urls = new List<string>();
            canvas.UrlRequested += urls.Add;
            Click("GPS");
            Click("VEÍCULO");
            Click("TRANCAR");
            Assert.Equal("/trancar" + Ready, Notice);
            Click("VOLTAR");
            Click("DISCORD");
            Assert.Equal(new[] { "/gps", "/trancar" }, commands);
            Assert.Equal(new[] { "https://discord.gg/INVITE_CODE" }, urls);
        }

        [Fact]
        public void ResetForOpenReturnsHomeAndClearsInputs()
        {
            Click("BANCO");
            Get<TextBox>("amountBox").Text = "500";
            canvas.ResetForOpen();
            Assert.Null(Find("DEPOSITAR"));
            Assert.NotNull(Find("ZAP"));
            Assert.Equal("", Get<TextBox>("amountBox").Text);
        }
    }
}
