/*
 * Code-behind for a page that lists rows from the tables vx, is and vnu in GridView1, GridView2
 * and GridView3, and sends stored attachments as downloads. When DropDownList3 changes, the
 * handler reads the current user's login9 row and a rekv value into session state. It then picks
 * one of four status filters, and one of two visibility variants, for each grid's SqlDataSource
 * and rebinds all three grids. The three download handlers share one pattern: the nast.fstream
 * flag decides whether the file bytes come from a separate table matched by name or straight from
 * the attachment row chosen by Session["nfnf"]. Every database call opens its own connection
 * through GetConnectionStringByName.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Configuration;
using System.Data.SqlClient;

public partial class _Default : System.Web.UI.Page
{
    /// <summary>
    /// Rebuilds the SELECT text of all three data sources from the chosen filter and the user's
    /// visibility flag, then rebinds the grids. Three reads run in order on one connection: login9
    /// for the user, login9 again for the top-level entry of the user's parent, and rekv for the
    /// value picked in DropDownList2. Each reader is closed before the next command runs, because a
    /// connection can have only one open reader unless multiple active result sets are enabled.
    /// </summary>
    protected void DropDownList3_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Stays "не задан" when the user has no login9 row, and the parent lookup below then
        // searches for that literal key.
        string parid = "не задан";
        // Defaults to true, so a user with no login9 row gets the narrower query variants that
        // also filter on pop1 to pop5.
        bool viv = true;
        string connectionString = GetConnectionStringByName("DefaultConnection");
        // Session values are reset before the reads so that nothing from an earlier selection
        // survives when a lookup finds no row; "baas" falls back to 1.
        Session["baas"] = 1m;
        Session["serr"] = "";
        Session["aad"] = null;
        using (SqlConnection connection = new SqlConnection(connectionString))
        {
            // Convert.ToString turns a missing Session["usverr"] into an empty string, so the
            // query then matches rows whose text is empty.
            SqlCommand command = new SqlCommand("SELECT parent, viv FROM login9 where text = @usverr;", connection);
            command.Parameters.AddWithValue("@usverr", Convert.ToString(Session["usverr"]));
            connection.Open();
            SqlDataReader reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                // If several rows match, each one overwrites the values, so the last row read
                // wins.
                while (reader.Read())
                {
                    // Console output goes to the host process, not to the page.
                    Console.WriteLine("{0}\t{1}", reader.GetString(0), reader.GetBoolean(1));

                    Session["aab"] = reader.GetString(0);
                    parid = reader.GetString(0);
                    viv = reader.GetBoolean(1);
                    Session["vivas"] = reader.GetBoolean(1);
                }
            }
            else
            {
                Console.WriteLine("No rows found.");
            }
            // Must be closed here, before the next ExecuteReader on the same connection.
            reader.Close();

            // Finds the top-level row (parent '0_') whose key equals the parent read above. Its
            // text is stored in Session["aad"]. With no match, Session["aad"] stays empty, as it
            // was cleared above.
            command = new SqlCommand("SELECT text, parent FROM login9 where [key] = @key and parent = '0_' ;", connection);
            command.Parameters.AddWithValue("@key", parid);
            reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    Console.WriteLine("{0}\t{1}", reader.GetString(0), reader.GetString(1));
                    Session["aad"] = reader.GetString(0);
                }
            }
            else
            {
                Console.WriteLine("No rows found.");
            }
            reader.Close();

            // Looks up the nn value for the item selected in DropDownList2. With no match,
            // Session["baas"] keeps the default of 1 set above.
            command = new SqlCommand("SELECT nn FROM rekv where naim=@naim;", connection);
            command.Parameters.AddWithValue("@naim", DropDownList2.SelectedValue);
            reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    Console.WriteLine(reader.GetDecimal(0));
                    // GetDecimal needs nn to be a decimal column. With several matches the last
                    // one is kept.
                    Session["baas"] = reader.GetDecimal(0);
                }
            }
            else
            {
                Console.WriteLine("No rows found.");
            }
            reader.Close();


            connection.Close();
        }

        // The four checks are separate ifs, and only one value can match. Any other value leaves
        // the three SelectCommand strings as they were before this postback, and the grids rebind
        // with them.
        if (DropDownList3.SelectedValue == "Все")
        {

            // When viv is false, rows are filtered only by org, and every row of the organisation
            // is shown.
            if (viv == false)
            {
                // Style 104 formats dates as dd.mm.yyyy. The nmm column keeps nmestonah only when
                // ISNUMERIC accepts it and it holds nothing but digits, signs and spaces;
                // otherwise '' is converted, which gives 0. For example, '123' gives 123, while
                // '1.5' passes ISNUMERIC but fails the LIKE test and gives 0, as does '12a'.
                SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [org]= @bassa ORDER BY nom DESC";
                SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [org]= @bassa ORDER BY nomis DESC";
                SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [org]= @bassa ORDER BY nomis DESC";
            }
            else
            {
                // When viv is true, a row is also required to name @uusa or @adda in any of pop1
                // to pop5; ten OR terms cover the five columns for each value. The @bassa, @uusa
                // and @adda placeholders are resolved by each SqlDataSource when its grid binds.
                SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nom DESC";
                SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
            }

        }
        // "Не исполненные" keeps rows whose completion field is an empty string: dsnk0 in vx, and
        // datisp0 in is and vnu. A NULL in that field fails the test and is excluded.
        if (DropDownList3.SelectedValue == "Не исполненные")
        {

            if (viv == false)
            {
                SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [dsnk0]='' and [org]= @bassa ORDER BY nom DESC";
                SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [datisp0]='' and [org]= @bassa ORDER BY nomis DESC";
                SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [datisp0]='' and [org]= @bassa ORDER BY nomis DESC";
            }
            else
            {
                // Same visibility rule as the "Все" branch, added to the empty-field condition. vx
                // is still sorted by nom and the other two tables by nomis.
                SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [dsnk0]='' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nom DESC";
                SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [datisp0]='' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [datisp0]='' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
            }


        }

        // "На контроле" keeps rows whose flag equals 1: ktr in vx, and kon in is and vnu.
        if (DropDownList3.SelectedValue == "На контроле")
        {
            if (viv == false)
            {
                SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [ktr]=1 and [org]= @bassa ORDER BY nom DESC";
                SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [kon]=1 and [org]= @bassa ORDER BY nomis DESC";
                SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [kon]=1 and [org]= @bassa ORDER BY nomis DESC";
            }
            else
            {
                SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [ktr]=1 and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nom DESC";
                SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [kon]=1 and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [kon]=1 and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
            }

        }

        // "Исполненные" is the opposite of the "Не исполненные" branch, keeping a non-empty dsnk0
        // or datisp0. Rows with NULL in that field appear in neither branch.
        if (DropDownList3.SelectedValue == "Исполненные")
        {
            if (viv == false)
            {
                SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [dsnk0]<>'' and [org]= @bassa ORDER BY nom DESC";
                SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [datisp0]<>'' and [org]= @bassa ORDER BY nomis DESC";
                SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [datisp0]<>'' and [org]= @bassa ORDER BY nomis DESC";
            }
            else
            {
                SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [dsnk0]<>'' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nom DESC";
                SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [datisp0]<>'' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(bigint, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [datisp0]<>'' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
            }

        }
        // DataBind runs each data source's current SelectCommand, so the grids show the new filter
        // in this same response.
        GridView1.DataBind();
        GridView2.DataBind();
        GridView3.DataBind();
        // Remembers the chosen filter in session state for later requests.
        Session["filter"] = DropDownList3.SelectedValue;
    }

    /// <summary>
    /// Returns the named entry from the connectionStrings section of the configuration, or null
    /// when no such entry exists. Callers pass the result straight to SqlConnection.
    /// </summary>
    private static string GetConnectionStringByName(string name)
    {
        // Assume failure.
        string returnValue = null;

        // Look for the name in the connectionStrings section.
        ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[name];

        // If found, return the connection string.
        if (settings != null)
        {
            returnValue = settings.ConnectionString;
        }

        return returnValue;
    }



    /// <summary>
    /// Sends the vx attachment selected by Session["nfnf"] as a download. It reads the nast.fstream
    /// flag first, then either follows the fotvx put value to a phvx row and sends that row's
    /// file_stream, or sends the fotvx foto0 column directly.
    /// </summary>
    protected void SaveFileFSFile(Object sender, EventArgs e)
    {
        // Session["nunu"] is set to 1 before any lookup, so it is set even when no file is sent.
        Session["nunu"] = 1;
        string connectionString = GetConnectionStringByName("DefaultConnection");
        using (SqlConnection connection = new SqlConnection(connectionString))
        {
            // Every nast row is read and the last one decides the mode. With no rows, fstream
            // stays false and the foto0 branch runs.
            SqlCommand command = new SqlCommand("SELECT fstream FROM nast;", connection);
            bool fstream = false;
            connection.Open();

            SqlDataReader reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    Console.WriteLine(reader.GetBoolean(0));
                    fstream = reader.GetBoolean(0);
                }
            }
            else
            {
                Console.WriteLine("No rows found.");
            }
            reader.Close();

            if (fstream)
            {
                // Gets the stored file name for the attachment row. With several matches the last
                // one is used. With none, fname5 stays empty and the next query searches for an
                // empty name.
                command = new SqlCommand("SELECT put FROM fotvx where dopn = @dopn;", connection);
                command.Parameters.AddWithValue("@dopn", Session["nfnf"]);
                reader = command.ExecuteReader();
                string fname5 = "";
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        fname5 = reader.GetString(0);
                    }
                }
                else
                {
                    Console.WriteLine("No records returned.");
                }
                reader.Close();

                // Looks up the stored file by the name found above. The name column is read again
                // so that the download takes the phvx row's own name.
                command = new SqlCommand("SELECT file_stream, name FROM phvx where name = @name;", connection);
                command.Parameters.AddWithValue("@name", fname5);
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        fname5 = reader.GetString(1);
                        // Checked before the cast, because converting a null SqlBinary to byte[]
                        // throws instead of returning null.
                        if (reader.IsDBNull(0))
                        {
                            Console.WriteLine("{0} is unavailable.", fname5);
                        }
                        else
                        {
                            // Clears anything already buffered for the page, so the response
                            // carries only the file bytes and headers below.
                            Response.Clear();
                            Response.Buffer = true;
                            Response.ContentType = "application/octet-stream";
                            // The file name from the database is put inside quotes in the header,
                            // so names with spaces stay whole.
                            Response.AddHeader("content-disposition", "attachment;filename=\"" + fname5 + "\"");
                            // An empty Charset keeps a charset parameter out of the Content-Type
                            // of the binary response.
                            Response.Charset = "";
                            Response.Cache.SetCacheability(HttpCacheability.NoCache);
                            Response.BinaryWrite((byte[])reader.GetSqlBinary(0));
                            // Response.End sends the buffer and ends the request by throwing
                            // ThreadAbortException, so only the first row with data is sent. The
                            // Close calls after it are not reached, and the using block disposes
                            // the connection instead.
                            Response.End();
                        }
                    }
                }
                else
                {
                    Console.WriteLine("No records returned.");
                }
                reader.Close();
            }
            else
            {
                // Without the flag, the bytes come from the foto0 column of the fotvx row itself,
                // and put provides the download name.
                command = new SqlCommand("SELECT foto0, put FROM fotvx where dopn = @dopn;", connection);
                command.Parameters.AddWithValue("@dopn", Session["nfnf"]);
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        // Read before the null check, so a row with no bytes can still be named in
                        // the console message.
                        string fname8 = reader.GetString(1);
                        if (reader.IsDBNull(0))
                        {
                            // A row with NULL foto0 is skipped and the loop moves on to the next
                            // matching row. If none has data, the method returns without changing
                            // the response and the page renders as usual.
                            Console.WriteLine("{0} is unavailable.", fname8);
                        }
                        else
                        {
                            Response.Clear();
                            Response.Buffer = true;
                            Response.ContentType = "application/octet-stream";
                            Response.AddHeader("content-disposition", "attachment;filename=\"" + fname8 + "\"");
                            Response.Charset = "";
                            Response.Cache.SetCacheability(HttpCacheability.NoCache);
                            Response.BinaryWrite((byte[])reader.GetSqlBinary(0));
                            Response.End();
                        }
                    }
                }
                else
                {
                    Console.WriteLine("No records returned.");
                }
                reader.Close();
            }
            // Reached only when no file was sent, because a sent file ends the request at
            // Response.End.
            connection.Close();
        }
    }


    /// <summary>
    /// Same flow as SaveFileFSFile for the is attachments. The flag comes from nast, the attachment
    /// row from fotis by Session["nfnf"], and the separate stored file from phis.
    /// </summary>
    protected void SaveFileFS1File(Object sender, EventArgs e)
    {
        Session["nunu"] = 1;
        string connectionString = GetConnectionStringByName("DefaultConnection");
        using (SqlConnection connection = new SqlConnection(connectionString))
        {
            // Every nast row is read and the last one decides the mode. With no rows, the foto0
            // branch runs.
            SqlCommand command = new SqlCommand("SELECT fstream FROM nast;", connection);
            bool fstream = false;
            connection.Open();

            SqlDataReader reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    Console.WriteLine(reader.GetBoolean(0));
                    fstream = reader.GetBoolean(0);
                }
            }
            else
            {
                Console.WriteLine("No rows found.");
            }
            reader.Close();

            if (fstream)
            {
                // With the flag set, put from fotis is the key into phis. With no match, the phis
                // query searches for an empty name.
                command = new SqlCommand("SELECT put FROM fotis where dopn = @dopn;", connection);
                command.Parameters.AddWithValue("@dopn", Session["nfnf"]);
                reader = command.ExecuteReader();
                string fname5 = "";
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        fname5 = reader.GetString(0);
                    }
                }
                else
                {
                    Console.WriteLine("No records returned.");
                }
                reader.Close();

                command = new SqlCommand("SELECT file_stream, name FROM phis where name = @name;", connection);
                command.Parameters.AddWithValue("@name", fname5);
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        fname5 = reader.GetString(1);
                        // Checked before the cast, because converting a null SqlBinary to byte[]
                        // throws.
                        if (reader.IsDBNull(0))
                        {
                            Console.WriteLine("{0} is unavailable.", fname5);
                        }
                        else
                        {
                            Response.Clear();
                            Response.Buffer = true;
                            Response.ContentType = "application/octet-stream";
                            Response.AddHeader("content-disposition", "attachment;filename=\"" + fname5 + "\"");
                            Response.Charset = "";
                            Response.Cache.SetCacheability(HttpCacheability.NoCache);
                            Response.BinaryWrite((byte[])reader.GetSqlBinary(0));
                            // Ends the request after the first row with data. The using block
                            // still disposes the connection.
                            Response.End();
                        }
                    }
                }
                else
                {
                    Console.WriteLine("No records returned.");
                }
                reader.Close();
            }
            else
            {
                // Without the flag, the bytes come from fotis.foto0 directly, named by put.
                command = new SqlCommand("SELECT foto0, put FROM fotis where dopn = @dopn;", connection);
                command.Parameters.AddWithValue("@dopn", Session["nfnf"]);
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        string fname8 = reader.GetString(1);
                        if (reader.IsDBNull(0))
                        {
                            Console.WriteLine("{0} is unavailable.", fname8);
                        }
                        else
                        {
                            Response.Clear();
                            Response.Buffer = true;
                            Response.ContentType = "application/octet-stream";
                            Response.AddHeader("content-disposition", "attachment;filename=\"" + fname8 + "\"");
                            Response.Charset = "";
                            Response.Cache.SetCacheability(HttpCacheability.NoCache);
                            Response.BinaryWrite((byte[])reader.GetSqlBinary(0));
                            Response.End();
                        }
                    }
                }
                else
                {
                    Console.WriteLine("No records returned.");
                }
                reader.Close();
            }
            // Reached only when nothing was sent.
            connection.Close();
        }
    }



    /// <summary>
    /// Same flow as SaveFileFSFile for the vnu attachments, using fotvnu for the attachment row and
    /// phvn for the separate stored file.
    /// </summary>
    protected void SaveFileFS2File(Object sender, EventArgs e)
    {
        Session["nunu"] = 1;
        string connectionString = GetConnectionStringByName("DefaultConnection");
        using (SqlConnection connection = new SqlConnection(connectionString))
        {
            // As in the other two handlers, the last nast row decides the mode, and an empty nast
            // means the foto0 branch.
            SqlCommand command = new SqlCommand("SELECT fstream FROM nast;", connection);
            bool fstream = false;
            connection.Open();

            SqlDataReader reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    Console.WriteLine(reader.GetBoolean(0));
                    fstream = reader.GetBoolean(0);
                }
            }
            else
            {
                Console.WriteLine("No rows found.");
            }
            reader.Close();

            if (fstream)
            {
                // Finds the put name in fotvnu for Session["nfnf"]. That name then selects the
                // phvn row.
                command = new SqlCommand("SELECT put FROM fotvnu where dopn = @dopn;", connection);
                command.Parameters.AddWithValue("@dopn", Session["nfnf"]);
                reader = command.ExecuteReader();
                string fname5 = "";
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        fname5 = reader.GetString(0);
                    }
                }
                else
                {
                    Console.WriteLine("No records returned.");
                }
                reader.Close();

                command = new SqlCommand("SELECT file_stream, name FROM phvn where name = @name;", connection);
                command.Parameters.AddWithValue("@name", fname5);
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        fname5 = reader.GetString(1);
                        // Checked before the cast, because a null file_stream cannot be converted
                        // to byte[].
                        if (reader.IsDBNull(0))
                        {
                            Console.WriteLine("{0} is unavailable.", fname5);
                        }
                        else
                        {
                            Response.Clear();
                            Response.Buffer = true;
                            Response.ContentType = "application/octet-stream";
                            Response.AddHeader("content-disposition", "attachment;filename=\"" + fname5 + "\"");
                            Response.Charset = "";
                            Response.Cache.SetCacheability(HttpCacheability.NoCache);
                            Response.BinaryWrite((byte[])reader.GetSqlBinary(0));
                            // Response.End stops the loop and the request once one file is
                            // written.
                            Response.End();
                        }
                    }
                }
                else
                {
                    Console.WriteLine("No records returned.");
                }
                reader.Close();
            }
            else
            {
                // Without the flag, the bytes come from fotvnu.foto0, and put gives the download
                // name.
                command = new SqlCommand("SELECT foto0, put FROM fotvnu where dopn = @dopn;", connection);
                command.Parameters.AddWithValue("@dopn", Session["nfnf"]);
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        string fname8 = reader.GetString(1);
                        if (reader.IsDBNull(0))
                        {
                            Console.WriteLine("{0} is unavailable.", fname8);
                        }
                        else
                        {
                            Response.Clear();
                            Response.Buffer = true;
                            Response.ContentType = "application/octet-stream";
                            Response.AddHeader("content-disposition", "attachment;filename=\"" + fname8 + "\"");
                            Response.Charset = "";
                            Response.Cache.SetCacheability(HttpCacheability.NoCache);
                            Response.BinaryWrite((byte[])reader.GetSqlBinary(0));
                            // Ends the request after the first non-null foto0. The using block
                            // disposes the connection.
                            Response.End();
                        }
                    }
                }
                else
                {
                    Console.WriteLine("No records returned.");
                }
                reader.Close();
            }
            // Reached only when no matching row had data, in which case the page renders normally.
            connection.Close();
        }
    }
}
