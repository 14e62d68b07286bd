# Reads a web page with Debian's chromium and chromedriver (headless) for CoreToolset.ReadUrl.
# scrape_url(url) returns JSON: {"content": page text, "links": [{"url", "text"}, ...]}
import json
import shutil

from selenium import webdriver
from selenium.webdriver.chrome.service import Service
from selenium.webdriver.common.by import By


def scrape_url(url):
    options = webdriver.ChromeOptions()
    for arg in ("--headless=new", "--no-sandbox", "--disable-dev-shm-usage", "--disable-gpu", "--disable-background-networking",
                "--disable-component-update", "--disable-sync", "--disable-default-apps", "--disable-extensions", "--no-first-run"):
        options.add_argument(arg)
    options.binary_location = shutil.which("chromium") or "/usr/bin/chromium"
    service = Service(shutil.which("chromedriver") or "/usr/bin/chromedriver")
    driver = webdriver.Chrome(service=service, options=options)
    try:
        driver.set_page_load_timeout(60)
        driver.get(url)
        content = driver.find_element(By.TAG_NAME, "body").text
        links = []
        for a in driver.find_elements(By.TAG_NAME, "a"):
            href = a.get_attribute("href")
            if href:
                links.append({"url": href, "text": a.text})
        return json.dumps({"content": content, "links": links})
    finally:
        driver.quit()
