<%-- Stand-in for the organisation's sign-in: login9 holds no password, so the name typed here is
     kept in Session["usverr"] as the signed-in user, and the register page opens. --%>
<%@ Page Language="C#" %>
<script runat="server">
    protected void SignIn(object sender, EventArgs e)
    {
        Session["usverr"] = UserName.Text;
        Response.Redirect("_Default.aspx");
    }
</script>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>Вход</title></head>
<body>
    <form id="form1" runat="server">
        <asp:TextBox ID="UserName" runat="server" />
        <asp:Button ID="SignInButton" runat="server" Text="Войти" OnClick="SignIn" />
    </form>
</body>
</html>
