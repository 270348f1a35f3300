public partial class _Default : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState {
    
    protected void DropDownList1_SelectedIndexChanged(object sender, System.EventArgs e) {
        Session["nini"] = 0;
        // The three checks are independent; a value matching none of them leaves the grids'
        // visibility as it was.
        if (DropDownList1.SelectedValue == "Входящие") {
            GridView1.Visible = true;
            GridView2.Visible = false;
            GridView3.Visible = false;
        }
        if (DropDownList1.SelectedValue == "Исходящие") {
            GridView1.Visible = false;
            GridView2.Visible = true;
            GridView3.Visible = false;
        }
        if (DropDownList1.SelectedValue == "Внутренние") {
            GridView1.Visible = false;
            GridView2.Visible = false;
            GridView3.Visible = true;
        }
        // Search text, sort direction, error text and group in session are reset, so a new list
        // starts without the previous list's filter or an earlier user's group.
        Session["sese"] = "";
        Session["dese"] = 1;
        Session["serr"] = "";
        Session["aad"] = null;
        // The download panels stay hidden until GridView_RowCommand shows the one that belongs to
        // the grid whose row was chosen.
        Panel3.Visible = true;
        Panel4.Visible = false;
        Panel5.Visible = false;
        Panel6.Visible = false;
        // vivak starts true, so a user without a login9 row gets the narrower queries that also
        // filter on pop1 to pop5.
        string parid = "не задан";
        bool vivak = true;
        // Session["baas"] keeps 1 when rekv has no row for the DropDownList2 value.
        Session["baas"] = 1m;
        using (System.Data.SqlClient.SqlConnection cn = new System.Data.SqlClient.SqlConnection(GetConnectionStringByName("DefaultConnection"))) {
            // Convert.ToString turns a missing Session["usverr"] into an empty string, so the
            // lookup then matches rows whose text is empty rather than failing.
            System.Data.SqlClient.SqlCommand cm = new System.Data.SqlClient.SqlCommand("SELECT parent, viv FROM login9 where text = @usverr;", cn);
            cm.Parameters.AddWithValue("@usverr", System.Convert.ToString(Session["usverr"]));
            cn.Open();
            System.Data.SqlClient.SqlDataReader dr = cm.ExecuteReader();
            // If several login9 rows share the same text, the loop keeps overwriting, so the last
            // row read decides parid, vivak, Session["aab"] and Session["vivas"].
            if (dr.HasRows) {
                // Iterate through the results showing the value of the 
                // first column in each row.
                while (dr.Read()) {
                    System.Console.WriteLine(dr.GetString(0) + "\t" + dr.GetBoolean(1));
                    // Session["aab"] is written only when a row exists; otherwise it keeps
                    // whatever an earlier request stored there. A NULL parent or viv would make
                    // GetString or GetBoolean throw.
                    Session["aab"] = dr.GetString(0);
                    // parid keeps "не задан" when the user row is missing; the next query then
                    // looks up that literal as a key and normally finds nothing, leaving
                    // Session["aad"] empty.
                    parid= dr.GetString(0);
                    vivak=dr.GetBoolean(1);
                    Session["vivas"] = dr.GetBoolean(1);
                }
            }
            else {
                System.Console.WriteLine("No rows found.");
            }
            // Each reader is closed before the next ExecuteReader, because a SqlConnection without
            // multiple active result sets allows only one open reader at a time.
            dr.Close();
            // Finds the row whose key equals the user's parent and whose own parent is '0_', and
            // stores its text as the group in Session["aad"]. With no match, Session["aad"] stays
            // null from the reset above.
            cm = new System.Data.SqlClient.SqlCommand("SELECT text, parent FROM login9 where [key] = @parid and parent = \'0_\' ;", cn);
            cm.Parameters.AddWithValue("@parid", parid);
            dr= cm.ExecuteReader();
            if (dr.HasRows) {
                // Iterate through the results showing the value of the 
                // first column in each row.
                while (dr.Read()) {
                    System.Console.WriteLine(dr.GetString(0) + "\t" + dr.GetString(1));
                    Session["aad"] = dr.GetString(0);
                }
            }
            else {
                System.Console.WriteLine("No rows found.");
            }
            dr.Close();
            // Looks up the nn value for the name selected in DropDownList2; with several matches
            // the last one read ends up in Session["baas"].
            cm = new System.Data.SqlClient.SqlCommand("SELECT nn FROM rekv where naim=@naim;", cn);
            cm.Parameters.AddWithValue("@naim", DropDownList2.SelectedValue);
            dr= cm.ExecuteReader();
            if (dr.HasRows) {
                // Iterate through the results showing the value of the 
                // first column in each row.
                while (dr.Read()) {
                    System.Console.WriteLine(dr.GetDecimal(0));
                    Session["baas"] = dr.GetDecimal(0);
                }
            }
            else {
                System.Console.WriteLine("No rows found.");
            }
            dr.Close();
            // The connection is closed before the data sources run their own queries; the using
            // block still disposes it if any read above throws.
            cn.Close();

            // Each status has two query sets: when viv is false the grids show every document of
            // organization @bassa; when it is true a document must also have @uusa or @adda in one
            // of pop1 to pop5. If DropDownList3 holds none of the four values, each data source
            // keeps its previous SelectCommand.
            if (DropDownList3.SelectedValue == "Все") {
                if (!vivak) {
                    // Style 104 formats the dates as dd.mm.yyyy text. nmm is nmestonah as a bigint
                    // only when it holds nothing but digits, signs and spaces; anything else
                    // becomes '', which converts to 0. For example '123' gives 123, while '1.5'
                    // passes ISNUMERIC but fails the LIKE test, so it gives 0. The [vx] queries
                    // sort by nom and format dkk0, while [is] and [vnu] sort by nomis and format
                    // dsk0.
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE \'%[^-+ 0-9]%\' then nmestonah else \'\' end) ) AS nmm FROM [vx] WHERE [org]= @bassa ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE \'%[^-+ 0-9]%\' then nmestonah else \'\' end) ) AS nmm FROM [is] WHERE [org]= @bassa ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE \'%[^-+ 0-9]%\' then nmestonah else \'\' end) ) AS nmm FROM [vnu] WHERE [org]= @bassa ORDER BY nomis DESC";
                } else {
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE \'%[^-+ 0-9]%\' then nmestonah else \'\' end) ) AS nmm FROM [vx] WHERE [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE \'%[^-+ 0-9]%\' then nmestonah else \'\' end) ) AS nmm FROM [is] WHERE [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE \'%[^-+ 0-9]%\' then nmestonah else \'\' end) ) AS nmm FROM [vnu] WHERE [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                }
            }
            // Unfinished documents are found by an empty completion column, which is dsnk0 for
            // [vx] and datisp0 for [is] and [vnu].
            if (DropDownList3.SelectedValue == "Не исполненные") {
                if (!vivak) {
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE \'%[^-+ 0-9]%\' then nmestonah else \'\' end) ) AS nmm FROM [vx] WHERE [dsnk0]=\'\' and [org]= @bassa ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE \'%[^-+ 0-9]%\' then nmestonah else \'\' end) ) AS nmm FROM [is] WHERE [datisp0]=\'\' and [org]= @bassa ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE \'%[^-+ 0-9]%\' then nmestonah else \'\' end) ) AS nmm FROM [vnu] WHERE [datisp0]=\'\' and [org]= @bassa ORDER BY nomis DESC";
                } else {
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE \'%[^-+ 0-9]%\' then nmestonah else \'\' end) ) AS nmm FROM [vx] WHERE [dsnk0]=\'\' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE \'%[^-+ 0-9]%\' then nmestonah else \'\' end) ) AS nmm FROM [is] WHERE [datisp0]=\'\' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE \'%[^-+ 0-9]%\' then nmestonah else \'\' end) ) AS nmm FROM [vnu] WHERE [datisp0]=\'\' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                }
            }
            // The control flag is ktr for [vx] and kon for [is] and [vnu]; only rows where it
            // equals 1 are listed.
            if (DropDownList3.SelectedValue == "На контроле") {
                if (!vivak) {
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE \'%[^-+ 0-9]%\' then nmestonah else \'\' end) ) AS nmm FROM [vx] WHERE [ktr]=1 and [org]= @bassa ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE \'%[^-+ 0-9]%\' then nmestonah else \'\' end) ) AS nmm FROM [is] WHERE [kon]=1 and [org]= @bassa ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE \'%[^-+ 0-9]%\' then nmestonah else \'\' end) ) AS nmm FROM [vnu] WHERE [kon]=1 and [org]= @bassa ORDER BY nomis DESC";
                } else {
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE \'%[^-+ 0-9]%\' then nmestonah else \'\' end) ) AS nmm FROM [vx] WHERE [ktr]=1 and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE \'%[^-+ 0-9]%\' then nmestonah else \'\' end) ) AS nmm FROM [is] WHERE [kon]=1 and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE \'%[^-+ 0-9]%\' then nmestonah else \'\' end) ) AS nmm FROM [vnu] WHERE [kon]=1 and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                }
            }
            // This is the opposite test of the unfinished filter. Rows where dsnk0 or datisp0 is
            // NULL match neither = '' nor <> '', so they appear in neither list.
            if (DropDownList3.SelectedValue == "Исполненные") {
                if (!vivak) {
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE \'%[^-+ 0-9]%\' then nmestonah else \'\' end) ) AS nmm FROM [vx] WHERE [dsnk0]<>\'\' and [org]= @bassa ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE \'%[^-+ 0-9]%\' then nmestonah else \'\' end) ) AS nmm FROM [is] WHERE [datisp0]<>\'\' and [org]= @bassa ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE \'%[^-+ 0-9]%\' then nmestonah else \'\' end) ) AS nmm FROM [vnu] WHERE [datisp0]<>\'\' and [org]= @bassa ORDER BY nomis DESC";
                } else {
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE \'%[^-+ 0-9]%\' then nmestonah else \'\' end) ) AS nmm FROM [vx] WHERE [dsnk0]<>\'\' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE \'%[^-+ 0-9]%\' then nmestonah else \'\' end) ) AS nmm FROM [is] WHERE [datisp0]<>\'\' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE \'%[^-+ 0-9]%\' then nmestonah else \'\' end) ) AS nmm FROM [vnu] WHERE [datisp0]<>\'\' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                }
            }
        }
        // All three grids are rebound, including the hidden ones, so each one runs its new
        // SelectCommand and none keeps rows from the earlier filter.
        GridView1.DataBind();
        GridView2.DataBind();
        GridView3.DataBind();
        // Session["jura0"] keeps the chosen list name as the DropDownList1 text, one of the three
        // values tested above.
        Session["jura0"] = DropDownList1.SelectedValue;
        Session["nini"] = 0;
        Session["pepe"] = 0;
    }
    
    /// <summary>
    /// Handles the choice of a row in GridView1, 2 or 3: keeps that document's dopn in
    /// Session["nfnf"] for the download handlers and shows the list's download panel.
    /// </summary>
    protected void GridView_RowCommand(object sender, System.Web.UI.WebControls.GridViewCommandEventArgs e) {
        // CommandArgument is stored as the object the grid passed, without conversion, so readers
        // of Session["nfnf"] must cast it themselves.
        Session["nfnf"] = e.CommandArgument;
        // The sender is compared by reference. Exactly one panel becomes visible when the event
        // comes from one of the three grids, and all three are hidden for any other sender.
        Panel4.Visible = (sender == GridView1);
        Panel5.Visible = (sender == GridView2);
        Panel6.Visible = (sender == GridView3);
    }
}
