<%@ Page Language="C#" Inherits="_Default" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>Реестр корреспонденции</title></head>
<body>
<form id="form1" runat="server">
    <asp:DropDownList ID="DropDownList2" runat="server" AutoPostBack="true" AppendDataBoundItems="true" DataSourceID="SqlDataSource4"
        DataTextField="naim" DataValueField="naim" OnSelectedIndexChanged="DropDownList2_SelectedIndexChanged">
        <asp:ListItem></asp:ListItem>
    </asp:DropDownList>
    <asp:DropDownList ID="DropDownList1" runat="server" AutoPostBack="true" OnSelectedIndexChanged="DropDownList1_SelectedIndexChanged">
        <asp:ListItem>Входящие</asp:ListItem>
        <asp:ListItem>Исходящие</asp:ListItem>
        <asp:ListItem>Внутренние</asp:ListItem>
    </asp:DropDownList>
    <asp:DropDownList ID="DropDownList3" runat="server" AutoPostBack="true" OnSelectedIndexChanged="DropDownList3_SelectedIndexChanged">
        <asp:ListItem>Все</asp:ListItem>
        <asp:ListItem>Не исполненные</asp:ListItem>
        <asp:ListItem>На контроле</asp:ListItem>
        <asp:ListItem>Исполненные</asp:ListItem>
    </asp:DropDownList>
    <asp:SqlDataSource ID="SqlDataSource4" runat="server" ConnectionString="<%$ ConnectionStrings:DefaultConnection %>" SelectCommand="SELECT naim FROM rekv ORDER BY naim" />
    <asp:Panel ID="Panel3" runat="server">
        <asp:GridView ID="GridView1" runat="server" DataSourceID="SqlDataSource1" OnRowCommand="GridView_RowCommand">
            <Columns>
                <asp:TemplateField>
                    <ItemTemplate><asp:LinkButton runat="server" CommandName="Pick" CommandArgument='<%# Eval("dopn") %>' Text="Выбрать" /></ItemTemplate>
                </asp:TemplateField>
            </Columns>
        </asp:GridView>
        <asp:GridView ID="GridView2" runat="server" DataSourceID="SqlDataSource2" OnRowCommand="GridView_RowCommand" Visible="false">
            <Columns>
                <asp:TemplateField>
                    <ItemTemplate><asp:LinkButton runat="server" CommandName="Pick" CommandArgument='<%# Eval("dopn") %>' Text="Выбрать" /></ItemTemplate>
                </asp:TemplateField>
            </Columns>
        </asp:GridView>
        <asp:GridView ID="GridView3" runat="server" DataSourceID="SqlDataSource3" OnRowCommand="GridView_RowCommand" Visible="false">
            <Columns>
                <asp:TemplateField>
                    <ItemTemplate><asp:LinkButton runat="server" CommandName="Pick" CommandArgument='<%# Eval("dopn") %>' Text="Выбрать" /></ItemTemplate>
                </asp:TemplateField>
            </Columns>
        </asp:GridView>
    </asp:Panel>
    <asp:SqlDataSource ID="SqlDataSource1" runat="server" ConnectionString="<%$ ConnectionStrings:DefaultConnection %>" CancelSelectOnNullParameter="false"
        SelectCommand="SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nom DESC">
        <SelectParameters>
            <asp:SessionParameter Name="bassa" SessionField="baas" />
            <asp:SessionParameter Name="uusa" SessionField="usverr" />
            <asp:SessionParameter Name="adda" SessionField="aad" />
        </SelectParameters>
    </asp:SqlDataSource>
    <asp:SqlDataSource ID="SqlDataSource2" runat="server" ConnectionString="<%$ ConnectionStrings:DefaultConnection %>" CancelSelectOnNullParameter="false"
        SelectCommand="SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC">
        <SelectParameters>
            <asp:SessionParameter Name="bassa" SessionField="baas" />
            <asp:SessionParameter Name="uusa" SessionField="usverr" />
            <asp:SessionParameter Name="adda" SessionField="aad" />
        </SelectParameters>
    </asp:SqlDataSource>
    <asp:SqlDataSource ID="SqlDataSource3" runat="server" ConnectionString="<%$ ConnectionStrings:DefaultConnection %>" CancelSelectOnNullParameter="false"
        SelectCommand="SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC">
        <SelectParameters>
            <asp:SessionParameter Name="bassa" SessionField="baas" />
            <asp:SessionParameter Name="uusa" SessionField="usverr" />
            <asp:SessionParameter Name="adda" SessionField="aad" />
        </SelectParameters>
    </asp:SqlDataSource>
    <asp:Panel ID="Panel4" runat="server" Visible="false">
        <asp:Button ID="Button1" runat="server" Text="Скачать скан" OnClick="SaveFileFSFile" />
    </asp:Panel>
    <asp:Panel ID="Panel5" runat="server" Visible="false">
        <asp:Button ID="Button2" runat="server" Text="Скачать скан" OnClick="SaveFileFS1File" />
    </asp:Panel>
    <asp:Panel ID="Panel6" runat="server" Visible="false">
        <asp:Button ID="Button3" runat="server" Text="Скачать скан" OnClick="SaveFileFS2File" />
    </asp:Panel>
</form>
</body>
</html>
