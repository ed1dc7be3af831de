/*
 * Creates and drops the single "Documente" table of document records as one EF Core migration. Up
 * builds the table with an auto-incrementing integer key, nullable text columns and non-nullable
 * integer and boolean columns. Down removes the whole table. The columns here must stay in step
 * with the entity model built in BuildTargetModel, which EF maps by column name.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace melnevel.Migrations
{
    public partial class init : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The "Sqlite:Autoincrement" annotation lets SQLite assign each new id, matching
            // ValueGeneratedOnAdd in the model. The int and bool columns are non-nullable, so
            // every insert stores a value for them.
            migrationBuilder.CreateTable(
                name: "Documente",
                columns: table => new
                {
                    id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    fisier = table.Column<string>(nullable: true),
                    denumire = table.Column<string>(nullable: true),
                    tip = table.Column<string>(nullable: true),
                    stare = table.Column<string>(nullable: true),
                    cui = table.Column<string>(nullable: true),
                    an = table.Column<string>(nullable: true),
                    luna = table.Column<string>(nullable: true),
                    cale = table.Column<string>(nullable: true),
                    data_arhivare = table.Column<string>(nullable: true),
                    fisier_recipisa = table.Column<string>(nullable: true),
                    depunere = table.Column<int>(nullable: false),
                    semnare = table.Column<int>(nullable: false),
                    recipisa = table.Column<int>(nullable: false),
                    arhivat = table.Column<int>(nullable: false),
                    data_depunere = table.Column<string>(nullable: true),
                    data_semnare = table.Column<string>(nullable: true),
                    eroare_detalii = table.Column<string>(nullable: true),
                    data_descarcare = table.Column<string>(nullable: true),
                    index_depunere = table.Column<int>(nullable: false),
                    hash = table.Column<string>(nullable: true),
                    defaultShow = table.Column<bool>(nullable: false)
                },
                constraints: table =>
                {
                    // The primary key on id makes SQLite reject any row with a duplicate id.
                    table.PrimaryKey("PK_Documente", x => x.id);
                });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table on rollback discards every stored document row along with it.
            migrationBuilder.DropTable(
                name: "Documente");
        }
    }
}
