# create_excel(csv, formats): the rows of csv (the first one holds the headers) as the bytes of an .xlsx workbook;
# formats[i] is the Excel number format of column i ("" for none). Needs openpyxl.
import csv as csvreader
import io
from openpyxl import Workbook


def to_value(text):
    for convert in (int, float):
        try:
            return convert(text)
        except ValueError:
            pass
    return text


def create_excel(csv, formats):
    workbook = Workbook()
    sheet = workbook.active
    for r, row in enumerate(csvreader.reader(io.StringIO(str(csv)))):
        for c, text in enumerate(row):
            if r == 0:
                sheet.cell(row=1, column=c + 1, value=text)
                continue
            cell = sheet.cell(row=r + 1, column=c + 1, value=to_value(text))
            if c < len(formats) and formats[c]:
                cell.number_format = str(formats[c])
    output = io.BytesIO()
    workbook.save(output)
    return output.getvalue()
